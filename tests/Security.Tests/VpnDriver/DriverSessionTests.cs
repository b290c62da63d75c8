using System.Linq;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Xunit;

namespace Security.Tests.VpnDriver
{
    public class DriverSessionTests
    {
        [Fact]
        public void SitesAreDeployedToTheDriverAndTheirControlChannelsRunThroughIt()
        {
            using var client = new TestClient();
            var model = client.SignIn("local", "alice", "alice-pass");

            // deploy carried the SiteConfig the daemon's types read; its status notifications turned both sites up
            Assert.Equal(new[] { "lab", "office" }, client.Hosts.Driver.DeployedSites.OrderBy(site => site));
            Assert.All(model.SelectToken("viewData.sites").Children<JObject>(), site => Assert.True((bool) site["connected"]));
            Assert.True((bool) model.SelectToken("sessionDetails.connected"));
            // The session address must fall under 100.64.
            Assert.StartsWith("100.64.", (string) model.SelectToken("sessionDetails.ip4"));

            // each site's control channel, relayed by the driver, logged in; new tokens are sent on both
            var claimsToken = LoggedIn(client, "office");
            Assert.Equal(claimsToken, LoggedIn(client, "lab"));
            // Request counts are taken before the notification, so each wait only looks at
            // requests sent after it.
            var before = new[] { "office", "lab" }.ToDictionary(site => site, site => client.Hosts.Received(site).Count);
            // The renewal notice comes from "lab" alone, yet both sites must receive update-tokens
            // with a claims token other than the one they logged in with.
            Assert.NotEmpty(client.Hosts.Notify("lab", "token-renewal-notification", new { timeLeft = 60 }));
            foreach (var site in before.Keys)
            {
                client.Hosts.WaitForRequest(site, before[site], request => request.Method == "update-tokens" && request.ErrorCode == null &&
                                                                          (string) request.Params["claimsToken"] != claimsToken);
            }

            // a message too long for one control packet comes in fragments and reaches the UI whole
            var longMessage = new string('x', 70000);
            Assert.NotEmpty(client.Hosts.Notify("lab", "display-message", new { message = longMessage, actionIdentifier = "long-1" }));
            // A longer timeout than the default, since the long message arrives in pieces.
            client.Ui.WaitForModel(shown => shown.SelectToken("viewData.userActions")?.ToString().Contains(longMessage) == true, 20);

            client.Ui.Call("logout");
            // Logout must remove every deployed site.
            TestClient.WaitFor(() => client.Hosts.Driver.DeployedSites.Count == 0);
        }

        private static string LoggedIn(TestClient client, string site)
        {
            // The last successful login. Both sites must carry the same claims token.
            return (string) client.Hosts.Received(site).Last(request => request.Method == "login" && request.ErrorCode == null).Params["claimsToken"];
        }
    }
}
