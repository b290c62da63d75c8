/*
 * Starts a www-form REST server with a SamlService on a free port and posts a SAMLResponse form to
 * /saml. The value must reach OnSamlTokenReceived unchanged after form encoding. The reply must be
 * the close page, with every localized text filled in and no bracketed placeholder left. An empty
 * response must get 400 Bad Request and must not raise the event.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Xunit;

namespace Security.Tests.Saml
{
    public class SamlServiceTests
    {
        [Fact]
        public async Task PostedSamlResponseIsHandedOnAndAnsweredWithTheClosePage()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            // Binding to port 0 and stopping at once finds a port that was free, which the REST
            // server then takes.
            listener.Stop();
            var service = new SamlService(true);
            var received = new List<string>();
            service.OnSamlTokenReceived += contract => received.Add(contract.SAMLResponse);
            using var server = RestServerFactory.CreateWwwFormRestServer(port, service);
            server.Start();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            Task<HttpResponseMessage> Post(string samlResponse) => http.PostAsync($"http://127.0.0.1:{port}/saml",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = samlResponse }));

            // The value holds '+', '/', a space and '=', all of which form encoding escapes, so
            // the server must decode it back exactly.
            var ok = await Post("PHNhbWxwOlJlc3BvbnNlPg+/a b==");
            var page = await ok.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Equal(new[] { "PHNhbWxwOlJlc3BvbnNlPg+/a b==" }, received);
            Assert.Contains($"<title>{DisplayMessages.SamlHttpResponseTitle}</title>", page);
            Assert.Contains(DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated, page);
            Assert.Contains(DisplayMessages.SamlHttpResponseClose, page);
            Assert.Contains("<script>window.close();</script>", page);
            Assert.DoesNotMatch("\\[(TITLE|SUCCESS|CLOSEWINDOW|CLOSE|AUTOSAML)\\]", page);

            var empty = await Post("");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            // Only the earlier token is in the list, so the empty post was not handed on.
            Assert.Single(received);
        }
    }
}
