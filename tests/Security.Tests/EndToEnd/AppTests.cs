/*
 * End-to-end tests of ending a session or the program. Each fact starts its own client, drives it
 * through the UI connection's RPC calls and waits on the published model. It then checks the
 * driver's deployed sites and the secure.json file in the client's data folder. The wipe test has
 * no RPC to call, so it builds the settings, secure storage and action center by hand on a
 * temporary folder. It then reads that folder back with fresh instances to see what remained.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.EndToEnd
{
    /// <summary>The jobs that end a session or the program (jobs.md J3, J39, J42), each on its own client.</summary>
    public class AppTests
    {
        /// <summary>
        /// Disconnect and logout both return to the credentials login with no sites deployed; they
        /// differ only in whether the remembered credentials survive in secure.json.
        /// </summary>
        [Fact]
        public void DisconnectKeepsTheStoredCredentialsAndLogoutClearsThem()
        {
            using var client = new TestClient();
            client.SignIn("local", "alice", "alice-pass", rememberMe: true);
            // rememberMe makes the sign-in write a credentials object into secure.json, which
            // StoredCredentials reads straight from the file.
            Assert.Equal("alice", (string) StoredCredentials(client)?["username"]);

            client.Ui.Call("disconnect");
            client.Ui.WaitForModel(m => TestClient.LoginType(m) == "credentials");
            Assert.Empty(client.Hosts.Driver.DeployedSites);
            Assert.Equal("alice", (string) StoredCredentials(client)?["username"]);

            // The kept password signs alice in again.
            client.Ui.Call("loginCredentials", new { username = "alice", password = "", useStoredCredentials = true });
            // An empty password with useStoredCredentials reaches the connected view only through
            // the credentials kept across the disconnect.
            client.Ui.WaitForModel(m => (string) m["view"] == "connected");

            client.Ui.Call("logout");
            client.Ui.WaitForModel(m => TestClient.LoginType(m) == "credentials");
            Assert.Empty(client.Hosts.Driver.DeployedSites);
            // After logout the credentials entry is gone or is no longer an object, so
            // StoredCredentials yields null.
            Assert.Null(StoredCredentials(client));
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            using var client = new TestClient();
            client.ConnectUi();
            Assert.False(client.Exited);

            client.Ui.Call("quit");
            // Quit is not awaited by the call, so WaitFor polls until the exit is observed instead
            // of checking right after it.
            TestClient.WaitFor(() => client.Exited);
        }

        [Fact]
        public void WipeDataEmptiesSettingsAndSecureStorage()
        {
            // ActionCenter.WipeData has no RPC: the platform calls it on the ActionCenter the client's logic runs on,
            // built here as Program.CreateApp builds it.
            var folder = Directory.CreateTempSubdirectory("security-wipe-").FullName;
            try
            {
                // The values set here are the ones the asserts after the wipe expect to be gone.
                var settings = new FileSettingsManager(folder) { HasUserApproval = true, AutoStart = true, Profile = "42" };
                var secureStorage = new FileSecureStorage(folder);
                secureStorage.StoreCredentials(new Credentials("alice", "alice-pass"));
                secureStorage.StoreCaCertificate("127.0.0.1", "MIIBCA==");
                var actionCenter = new ActionCenter(new OpenUrlShortcutHandler(), ClientType.Full);
                // The returned logic is discarded; the call wires the action center the way the
                // running program's setup does before WipeData is called on it.
                new LogicFactory(new AppConfiguration(settings, secureStorage), new TcpTextCommunicationFactory(TestClient.FreePort()),
                    actionCenter, new NullVersionUpdateLogic(), ClientType.Full).CreateBusinessLogic();

                actionCenter.WipeData();

                // New instances over the same folder read what the wipe left on disk, not what the
                // earlier objects hold.
                var wipedSettings = new FileSettingsManager(folder);
                Assert.False(wipedSettings.HasUserApproval);
                Assert.False(wipedSettings.AutoStart);
                Assert.Null(wipedSettings.Profile);
                var wipedStorage = new FileSecureStorage(folder);
                Assert.Null(wipedStorage.FetchCredentials());
                Assert.Null(wipedStorage.FetchCaCertificate("127.0.0.1"));
            }
            finally
            {
                // Recursive delete in finally removes the temporary folder even when an assert
                // fails.
                Directory.Delete(folder, true);
            }
        }

        private static JToken StoredCredentials(TestClient client)
        {
            var secure = JObject.Parse(File.ReadAllText(Path.Combine(client.Options.DataFolder, "secure.json")));
            // Yields null both when there is no credentials key and when it holds a non-object
            // such as a JSON null, so callers only see real stored credentials.
            return secure["credentials"]?.Type == JTokenType.Object ? secure["credentials"] : null;
        }
    }
}
