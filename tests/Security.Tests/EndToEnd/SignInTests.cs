using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.EndToEnd
{
    public class SignInTests
    {
        [Fact]
        public void CredentialsSignInConnectsTheUsersSites()
        {
            using var client = new TestClient();
            var model = client.SignIn("local", "alice", "alice-pass");

            var sites = model.SelectToken("viewData.sites").Children<JObject>().ToList();
            Assert.Equal(new[] { "lab", "office" }, sites.Select(site => (string) site["name"]).OrderBy(name => name));
            Assert.All(sites, site => Assert.True((bool) site["connected"]));
            Assert.Equal("alice", (string) model.SelectToken("sessionDetails.username"));
            Assert.Contains(client.Hosts.Received("office"), request => request.Method == "login" && request.ErrorCode == null);
        }
    }
}
