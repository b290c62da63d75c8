/*
 * Tests the headless client from end to end. Each test starts a TestClient in a given mode, waits
 * for the configurator JSON-RPC link, pushes settings with send-config and polls get-status until
 * the service reports Connected. Results are then checked against the fake hosts (sites deployed
 * to the driver, login requests received) and against get-config. WaitForStatus and Logins wrap
 * the polling and counting that each step relies on. The using declarations dispose the
 * configurator before the client.
 */
using System.Linq;
using Security.Tests.EndToEnd;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.Service
{
    /// <summary>
    /// The headless service (mode service) configured and steered over the configurator link.
    /// </summary>
    public class HeadlessServiceTests
    {
        /// <summary>
        /// The steps run in a fixed order (configure, resend credentials only, logout, reload,
        /// remove), and each one starts from the state the step before it left.
        /// </summary>
        [Fact]
        public void CredentialsConfigSignsInByItselfAndTheConfiguratorSteersIt()
        {
            using var client = new TestClient("service");
            using var configurator = client.WaitForConfigurator();

            // A true success only means the configuration was accepted. Sign-in happens later, so
            // the status is polled rather than read once.
            var sent = configurator.Call("send-config", new { username = "alice", password = "alice-pass", controllerurl = client.ProfileUrl("local") });
            Assert.True((bool) sent["success"]);
            WaitForStatus(configurator, "Connected");
            // Sorting makes the check independent of the order in which the driver deploys the two
            // sites.
            Assert.Equal(new[] { "lab", "office" }, client.Hosts.Driver.DeployedSites.OrderBy(site => site));

            // Keys each entry by its "type" field. ToDictionary throws if two entries share a
            // type, so this also checks that each type appears once.
            var configs = configurator.Call("get-config")["configs"].ToDictionary(config => (string) config["type"]);
            // The stored values are the bare controller address and the identity provider taken
            // from the profile, not the profile URL string that was sent.
            Assert.Equal("127.0.0.1", (string) configs["controllerurl"]["value"]);
            Assert.Equal("local", (string) configs["identityprovider"]["value"]);
            Assert.Equal("Username is set to 'alice' and password exists", (string) configs["credentials"]["response"]);
            Assert.False((bool) configs["authenticationcertificatepath"]["configured"]);

            // credentials alone keep the controller URL and identity provider that are set
            sent = configurator.Call("send-config", new { username = "alice", password = "alice-pass" });
            // Each entry in results must succeed, and its response text becomes the assertion
            // message if one fails.
            Assert.All(sent["results"], result => Assert.True((bool) result["success"], (string) result["response"]));
            WaitForStatus(configurator, "Connected");

            // logout signs the service out (the driver loses its sites); it signs in again by itself
            configurator.InvokeAsync("logout").Wait();
            // The driver losing all its sites is the visible sign of the sign-out. The status wait
            // that follows confirms the service signed in again without help.
            TestClient.WaitFor(() => client.Hosts.Driver.DeployedSites.Count == 0, 60);
            WaitForStatus(configurator, "Connected");

            // request-reload signs in again with the stored configuration
            var logins = Logins(client);
            Assert.True((bool) configurator.Call("request-reload")["success"]);
            TestClient.WaitFor(() => Logins(client) > logins, 60);
            WaitForStatus(configurator, "Connected");

            // remove-config on the connected service forgets everything and signs it out for good
            Assert.True((bool) configurator.Call("remove-config")["success"]);
            // After remove-config, every entry reports configured as false, not only the
            // credentials.
            Assert.All(configurator.Call("get-config")["configs"], config => Assert.False((bool) config["configured"]));
            TestClient.WaitFor(() => client.Hosts.Driver.DeployedSites.Count == 0, 60);
            Assert.NotEqual("Connected", (string) configurator.Call("get-status")["status"]);
        }

        /// <summary>The service, and the pre-logon sign-in (plap) whose logon screen the configurator stands in for.</summary>
        [Theory]
        [InlineData("service")]
        [InlineData("plap")]
        public void ANewConfigReplacesOneWhoseSignInFails(string mode)
        {
            // The same failing-then-fixed sequence runs once for each mode.
            using var client = new TestClient(mode);
            using var configurator = client.WaitForConfigurator();

            configurator.Call("send-config", new { username = "alice", password = "wrong-pass", controllerurl = client.ProfileUrl("local") });
            // The ?. and == true treat a missing errors field as "not failed yet", so polling
            // continues until the failure is reported.
            TestClient.WaitFor(() => configurator.Call("get-status")["errors"]?.ToString().Contains("Authentication failed") == true, 60);
            configurator.Call("send-config", new { username = "alice", password = "alice-pass", controllerurl = client.ProfileUrl("local") });
            WaitForStatus(configurator, "Connected");
        }

        [Fact]
        public void CertificateConfigSignsInByItself()
        {
            using var client = new TestClient("service");
            using var configurator = client.WaitForConfigurator();

            var sent = configurator.Call("send-config", new
            {
                controllerurl = client.ProfileUrl("certificate"),
                authenticationCertificateName = client.Hosts.UserCertificatePath("grace"),
                authenticationCertificatePassword = "grace-p12"
            });
            Assert.True((bool) sent["success"]);
            WaitForStatus(configurator, "Connected");
            // The certificate profile deploys only the lab site, while the credentials profile
            // deploys two.
            Assert.Equal(new[] { "lab" }, client.Hosts.Driver.DeployedSites);
            var certificate = configurator.Call("get-config")["configs"].Single(config => (string) config["type"] == "authenticationcertificatepath");
            // The stored value names the certificate by its subject, not by the file path that was
            // sent.
            Assert.Contains("CN=grace", (string) certificate["value"]);
        }

        /// <summary>
        /// Polls get-status over the configurator link, passing a limit of 90 to TestClient.WaitFor
        /// instead of the 60 used elsewhere.
        /// </summary>
        private static void WaitForStatus(JsonRpc configurator, string status)
        {
            TestClient.WaitFor(() => (string) configurator.Call("get-status")["status"] == status, 90);
        }

        private static int Logins(TestClient client)
        {
            // Counts login requests the fake lab host received without an error code, so failed
            // attempts are not counted.
            return client.Hosts.Received("lab").Count(request => request.Method == "login" && request.ErrorCode == null);
        }
    }
}
