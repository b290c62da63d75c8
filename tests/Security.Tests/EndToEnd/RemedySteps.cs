using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Hosts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.EndToEnd
{
    /// <summary>
    /// A client signed in at the start of a test class and shared by its tests.
    /// </summary>
    public abstract class SignedInSession : IDisposable
    {
        /// <summary>
        /// Sign-in runs in the fixture's constructor, so a failed sign-in fails every test of the
        /// class. The model it returns is not kept.
        /// </summary>
        protected SignedInSession(Func<TestClient, JObject> signIn)
        {
            Client = new TestClient();
            signIn(Client);
        }

        public TestClient Client { get; }

        public UiConnection Ui => Client.Ui;

        public StandIns Hosts => Client.Hosts;

        public void Dispose()
        {
            Client.Dispose();
        }
    }

    /// <summary>
    /// Steps of the connected-session tests: user actions in the model, gateway requests, the identity-provider page.
    /// </summary>
    public static class RemedySteps
    {
        /// <summary>Waits for a pending (not yet successful) user action of the type and returns it.</summary>
        public static JObject WaitForAction(this UiConnection ui, string type, Func<JObject, bool> condition = null)
        {
            JObject found = null;
            ui.WaitForModel(model =>
            {
                // Successful actions are skipped: WaitDone leaves them in the model until they are
                // gone, and they must not match a new wait.
                found = Actions(model).FirstOrDefault(action => (string) action["type"] == type && !(bool) action["success"] &&
                                                                (condition == null || condition(action)));
                // found is set inside the predicate, so the action returned is the one from the
                // model that satisfied the wait.
                return found != null;
            });
            return found;
        }

        /// <summary>Calls a respond method and checks that it answers true.</summary>
        public static void Respond(this UiConnection ui, string method, object parameters)
        {
            Assert.True((bool) ui.Call(method, parameters));
        }

        /// <summary>Waits for the action's success check, then for the action to be gone.</summary>
        public static void WaitDone(this UiConnection ui, string id)
        {
            // First the success check, then removal. Waiting only for removal would also pass for
            // an action that was dropped without succeeding.
            ui.WaitForModel(model => Actions(model).Any(action => (string) action["id"] == id && (bool) action["success"]));
            ui.WaitGone(id);
        }

        public static void WaitGone(this UiConnection ui, string id)
        {
            ui.WaitForModel(model => Actions(model).All(action => (string) action["id"] != id));
        }

        /// <summary>
        /// A model without userActions yields no actions, so WaitGone holds and WaitForAction keeps
        /// waiting.
        /// </summary>
        public static IEnumerable<JObject> Actions(JObject model) =>
            model.SelectToken("viewData.userActions")?.Children<JObject>() ?? Enumerable.Empty<JObject>();

        /// <summary>Runs a gateway console line (a control-channel notification) and waits for the user action it brings.</summary>
        public static JObject Remedy(this TestClient client, string line, string type, Func<JObject, bool> condition = null)
        {
            // " sent to " in the console output shows the notification went out. Otherwise the
            // wait for the action would only time out.
            Assert.Contains(" sent to ", client.Hosts.RunCommand(line));
            return client.Ui.WaitForAction(type, condition);
        }

        /// <summary>Waits for a request of the site's gateways, after the given count, that matches.</summary>
        public static ControlRequest WaitForRequest(this StandIns hosts, string site, int after, Func<ControlRequest, bool> condition)
        {
            ControlRequest found = null;
            // Skip(after) ignores requests already received when the step began. 60 is passed as
            // WaitFor's limit, longer than its default.
            TestClient.WaitFor(() => (found = hosts.Received(site).Skip(after).FirstOrDefault(condition)) != null, 60);
            return found;
        }

        /// <summary>Waits for a good update-tokens at the site's gateway, after the given count, whose claims token the
        /// controller minted with the remedy's claim (plainClaims[kind][claimSuffix]).</summary>
        public static void WaitForRemedyClaim(this StandIns hosts, string site, int after, string kind, string claimSuffix)
        {
            // Fails the match when the claims token is unknown, has no entry for kind, or that
            // entry is not a dictionary.
            hosts.WaitForRequest(site, after, request => request.Method == "update-tokens" && request.ErrorCode == null &&
                hosts.Tokens.Find((string) request.Params["claimsToken"])?.PlainClaims.GetValueOrDefault(kind) is Dictionary<string, object> proofs &&
                proofs.ContainsKey(claimSuffix));
        }

        /// <summary>The claims token of the last good login or update-tokens at the site's gateways.</summary>
        public static string ClaimsTokenAt(this StandIns hosts, string site)
        {
            // Last throws if the site has no request without an error code.
            return (string) hosts.Received(site).Last(request => request.ErrorCode == null).Params["claimsToken"];
        }

        /// <summary>Waits for a good request of the method at the site's gateways, after the given count, with another
        /// claims token than the given one; returns its claims token.</summary>
        public static string WaitForNewClaimsToken(this StandIns hosts, string site, int after, string method, string oldClaimsToken)
        {
            // A request of the same method that still carries the old claims token does not count
            // as renewed.
            var request = hosts.WaitForRequest(site, after, found => found.Method == method && found.ErrorCode == null &&
                                                                     (string) found.Params["claimsToken"] != oldClaimsToken);
            return (string) request.Params["claimsToken"];
        }

        /// <summary>Signs the user in at the SAML identity-provider page and posts its response to the client's
        /// assertion consumer URL, as the browser would.</summary>
        public static void PostSamlResponse(this StandIns hosts, string provider, string username, string password)
        {
            using var http = new HttpClient();
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = username, ["password"] = password });
            var page = http.PostAsync($"http://127.0.0.1:{hosts.HttpPort}/idp/{provider}", form).Result.Content.ReadAsStringAsync().Result;
            // The first action attribute on the page is taken as the consumer URL. Attribute
            // values are HTML-encoded, hence the decode.
            var consumer = WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
            var response = WebUtility.HtmlDecode(Regex.Match(page, "name=\"SAMLResponse\" value=\"([^\"]+)\"").Groups[1].Value);
            // Retried until the consumer answers with success. A failed connection surfaces from
            // Result as AggregateException and counts as not yet.
            TestClient.WaitFor(() =>
            {
                try
                {
                    var posted = new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = response });
                    return http.PostAsync(consumer, posted).Result.IsSuccessStatusCode;
                }
                catch (AggregateException)
                {
                    return false;
                }
            });
        }
    }
}
