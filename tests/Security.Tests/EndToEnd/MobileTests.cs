/*
 * Signs in on a client started in mobile mode and checks that every site shows as connected and
 * that exactly the lab and office sites went through the driver.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.EndToEnd
{
    public class MobileTests
    {
        [Fact]
        public void TheLogicAPhoneHostsRunsTheSitesThroughTheTunnelDriverItHandsIn()
        {
            using var client = new TestClient("mobile");
            var model = client.SignIn("local", "alice", "alice-pass");

            Assert.All(model.SelectToken("viewData.sites").Children<JObject>(), site => Assert.True((bool) site["connected"]));
            Assert.Equal(new[] { "lab", "office" }, client.Hosts.Driver.DeployedSites.OrderBy(site => site));
        }
    }
}
