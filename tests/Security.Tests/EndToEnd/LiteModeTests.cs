using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Xunit;

namespace Security.Tests.EndToEnd
{
    public class LiteModeTests
    {
        [Fact]
        public void SitesComeUpThroughTheProxyEngineWithTheirControlChannelAndPacScript()
        {
            // Proxy mode: the sites' tunnels are expected to run without the host driver, which
            // the empty DeployedSites check below confirms.
            using var client = new TestClient("proxy");
            var model = client.SignIn("local", "alice", "alice-pass");

            Assert.All(model.SelectToken("viewData.sites").Children<JObject>(), site => Assert.True((bool) site["connected"]));
            // The lab gateway must have taken a login without an error code, so the site really
            // signed in and did not just show as connected.
            Assert.Contains(client.Hosts.Received("lab"), request => request.Method == "login" && request.ErrorCode == null);
            // Every site is connected, yet the driver deployed none of them.
            Assert.Empty(client.Hosts.Driver.DeployedSites);

            // a gateway's display-message reaches the site's control channel client and the UI model
            Assert.NotEmpty(client.Hosts.Notify("lab", "display-message", new { message = "Lab closes at six", actionIdentifier = "lite-1" }));
            client.Ui.WaitForModel(shown => TestClient.UserAction(shown, "displayMessage")?.ToString().Contains("Lab closes at six") == true);

            // a message too long for one control packet comes in fragments and reaches the UI whole
            var longMessage = new string('x', 70000);
            Assert.NotEmpty(client.Hosts.Notify("lab", "display-message", new { message = longMessage, actionIdentifier = "lite-2" }));
            // A 70000-character message gets a longer wait than the short one, leaving time for
            // its fragments to arrive and be joined.
            client.Ui.WaitForModel(shown => shown.SelectToken("viewData.userActions")?.ToString().Contains(longMessage) == true, 20);

            // the PAC script, on the first free port of the ProxyVpnDevice's PAC range, sends the lab routes to the proxy
            using var http = new HttpClient();
            // Tries ports 3198 through 3207. Get yields null where nothing listens.
            var scripts = Enumerable.Range(3198, 10).Select(port => Get(http, $"http://127.0.0.1:{port}/proxy.pac"));
            // Both the proxy line and the lab route must be present, so a page served by some
            // other program on one of these ports does not count.
            Assert.Contains(scripts, script => script != null && script.Contains("PROXY localhost:3128")
                                               && script.Contains("isInNet(ip, \"10.20.0.0\", \"255.255.0.0\")"));
        }

        [Fact]
        public void TheProxyDeviceLogsNoKeyOfABadDeploymentAndReturnsFromOneWithoutSites()
        {
            var device = new ProxyVpnDevice(null, "localhost", 3128, (ushort) TestClient.FreePort(), 1);
            var errors = new List<string>();
            device.OnControlChannelErrorReceived += errors.Add;
            var log = new StringWriter();
            var standardOutput = Console.Out;
            // Console.Out is process-wide. It is swapped only around Deploy and restored in
            // finally, so other tests never write into this log.
            Console.SetOut(log);
            try
            {
                device.Deploy("{\"sites\":[]}", "p12 key material", null);
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            // The second argument of Deploy must not appear in anything written to the console.
            Assert.DoesNotContain("p12 key material", log.ToString());

            // a control channel message for a site that runs no tunnel is answered as a control channel error
            device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "lab", Message = new JObject() });
            Assert.Equal(new[] { "lab" }, errors);

            // Task.Run with a 10000 ms wait turns a Deploy that never returns into a failure
            // instead of a hung test run.
            Assert.True(Task.Run(() => device.Deploy("{\"sites\":[]}", "", "")).Wait(10000));
            Assert.False(device.IsRedeploying);
        }

        private static string Get(HttpClient http, string url)
        {
            try
            {
                // Result wraps a refused connection in AggregateException, which becomes null.
                return http.GetStringAsync(url).Result;
            }
            catch (System.AggregateException)
            {
                return null;
            }
        }
    }
}
