/*
 * End-to-end sign-in tests for the credentials, certificate and SAML identity providers. Each test
 * sets up a client on a provider and login type, calls the matching login RPC and waits for the
 * model to show the connected view and the session's username. The credentials test then starts
 * the program a second time over the same data folder through the nested runner. This checks that
 * remembered credentials sign in automatically on the next run.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Resources;
using Xunit;
using Program = Shared.Client.App.Program;

namespace Security.Tests.EndToEnd
{
    public class LoginTests
    {
        [Fact]
        public void CredentialsRefuseAWrongPasswordAndRememberedOnesSignInOnTheNextRun()
        {
            using var client = new TestClient();
            client.SetUp("local", "credentials");
            // The call only reports that the request was accepted; the refusal arrives later in
            // the model, so the test waits for the external error message.
            Assert.True((bool) client.Ui.Call("loginCredentials", new { username = "alice", password = "wrong" }));
            var refused = client.Ui.WaitForModel(model => model.SelectToken("viewData.login.externalErrorMessage") != null);
            Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, (string) refused.SelectToken("viewData.login.externalErrorMessage"));
            // A refused password leaves the login on the credentials form.
            Assert.Equal("credentials", TestClient.LoginType(refused));

            client.Ui.Call("loginCredentials", new { username = "alice", password = "alice-pass", rememberMe = true });
            client.Ui.WaitForModel(model => (string) model["view"] == "connected");
            // Closing the UI connection ends the first run; waiting for the exit means the next
            // run starts only after the first has stopped.
            client.Ui.Dispose();
            TestClient.WaitFor(() => client.Exited);

            using var next = new NextRun(client);
            // autoLogin asks the new run to sign in with what the first run remembered; no
            // credentials are passed here.
            next.Ui.Call("ready", new { autoLogin = true });
            var model = next.Ui.WaitForModel(m => (string) m["view"] == "connected");
            Assert.Equal("alice", (string) model.SelectToken("sessionDetails.username"));
        }

        [Fact]
        public void CertificateSignsIn()
        {
            using var client = new TestClient();
            // The desktop client has no import of its own (only send-config of the headless service imports one).
            new FileCertificateStore(client.Options.DataFolder).Import(client.Hosts.UserCertificatePath("frank"), null);
            var login = client.SetUp("certificate", "certificate");
            // Single fails the test unless exactly one certificate is listed, the one imported
            // above.
            var certificate = (JObject) login.SelectToken("viewData.login.certificateLogin.certificates").Single();
            Assert.Equal("CN=frank", (string) certificate["name"]);

            // The certificate is chosen by the thumbprint the model lists for it.
            Assert.True((bool) client.Ui.Call("loginCertificate", new { thumbprint = (string) certificate["thumbprint"] }));
            var model = client.Ui.WaitForModel(m => (string) m["view"] == "connected");
            Assert.Equal("frank", (string) model.SelectToken("sessionDetails.username"));
        }

        [Fact]
        public void SamlSignsInWithTheResponsePostedToTheLocalConsumer()
        {
            using var client = new TestClient();
            client.SetUp("saml", "saml");
            Assert.True((bool) client.Ui.Call("loginSaml"));

            // What the browser would do: sign in at the identity provider's page and post its form to the local consumer.
            client.Hosts.PostSamlResponse("saml", "sam", "sam-pass");

            var model = client.Ui.WaitForModel(m => (string) m["view"] == "connected");
            Assert.Equal("sam", (string) model.SelectToken("sessionDetails.username"));
        }

        /// <summary>Another run of the program, as Main joins it, over the data folder of a client whose program has exited.</summary>
        private sealed class NextRun : IDisposable
        {
            private readonly App _app;

            public UiConnection Ui { get; }

            public NextRun(TestClient client)
            {
                // Fresh UI and config ports keep this run apart from the exited one. The data
                // folder and driver port are the first client's, so the remembered credentials and
                // the driver are shared.
                var options = new ProgramOptions
                {
                    Mode = "client", DataFolder = client.Options.DataFolder, UiPort = TestClient.FreePort(),
                    ConfigPort = TestClient.FreePort(), DriverPort = client.Hosts.DriverPort
                };
                _app = Program.CreateApp(options);
                // RunUntilExit blocks, so it runs on a background thread that does not keep the
                // test process alive.
                new Thread(_app.RunUntilExit) { IsBackground = true }.Start();
                Ui = new UiConnection(options.UiPort);
            }

            public void Dispose()
            {
                Ui.Dispose();
                _app.Dispose();
            }
        }
    }
}
