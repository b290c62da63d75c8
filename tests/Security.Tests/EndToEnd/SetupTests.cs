/*
 * Tests of first-time setup: one drives a fresh client's UI from user approval through display
 * name, URL checks and adding, selecting and removing profiles, checking the pushed model after
 * each call. The other builds FileSecureStorage and Setup directly on a temporary folder holding
 * one unreadable profile and stored credentials. It checks that a new profile that fails to be
 * stored is not listed among the stored ones and the credentials remain.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.EndToEnd
{
    public class SetupTests
    {
        [Fact]
        public void SetupWalksFromApprovalToProfiles()
        {
            // A fresh client per test, so setup starts from an empty data folder; it is disposed
            // when the method ends.
            using var client = new TestClient();
            var ui = client.ConnectUi();
            var model = ui.WaitForModel(m => (string) m["view"] == "setup");
            Assert.False((bool) model.SelectToken("viewData.setup.userApproval"));

            Assert.True((bool) ui.Call("verifyUserApproval"));
            ui.WaitForModel(m => (bool) m.SelectToken("viewData.setup.userApproval"));

            Assert.True((bool) ui.Call("setDisplayName", new { name = " Alice   laptop " }));
            // The name is trimmed and inner runs of spaces collapsed: " Alice   laptop " becomes
            // "Alice laptop".
            ui.WaitForModel(m => (string) m.SelectToken("viewData.setup.displayName") == "Alice laptop");
            // A name with angle brackets is rejected with error code -10, the same code the
            // malformed URL below gets.
            Assert.Equal(-10, ui.ErrorCode("setDisplayName", new { name = "Alice <laptop>" }));

            var localUrl = client.ProfileUrl("local");
            Assert.True((bool) ui.Call("validateUrl", new { url = localUrl }));
            Assert.Equal(-10, ui.ErrorCode("validateUrl", new { url = "evsatix://127.0.0.1/not-a-config" }));

            Assert.True((bool) ui.Call("setProvidedUrl", new { url = localUrl }));
            var local = SelectedProfile(ui.WaitForModel(m => TestClient.LoginType(m) == "credentials"));
            // Once the URL's profile is stored, validateUrl returns that profile's name.
            Assert.Equal("127.0.0.1-local", (string) ui.Call("validateUrl", new { url = localUrl })["name"]);

            Assert.True((bool) ui.Call("setMimeUrl", new { url = client.ProfileUrl("saml") }));
            // Adding the second profile selects it, which the saml login view shows.
            var saml = SelectedProfile(ui.WaitForModel(m => TestClient.LoginType(m) == "saml"));
            // Both profiles are listed, in the order they were added.
            Assert.Equal(new[] { local, saml }, Profiles(ui.Model));

            Assert.True((bool) ui.Call("setProfile", new { profile = local }));
            ui.WaitForModel(m => TestClient.LoginType(m) == "credentials" && SelectedProfile(m) == local);

            Assert.True((bool) ui.Call("removeProfile", new { profile = saml }));
            ui.WaitForModel(m => Profiles(m).SequenceEqual(new[] { local }));
            // After the saml profile is removed, its URL still passes validation.
            Assert.True((bool) ui.Call("validateUrl", new { url = client.ProfileUrl("saml") }));
        }

        [Fact]
        public void ANewProfileThatCannotBeStoredBesideAnUnreadableOneIsNotTakenAsStored()
        {
            var folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            try
            {
                var storage = new FileSecureStorage(folder);
                // Profile "1" holds a controllerUrl that is not a URL, so it cannot be read back.
                storage.StoreProfile("1", "{\"name\":\"old\",\"controllerUrl\":\"not a url\"}");
                storage.StoreCredentials(new Credentials("alice", "alice-pass"));
                var setup = new Setup(new FileSettingsManager(folder), storage);

                // ThrowsAny also accepts exceptions derived from FormatException.
                Assert.ThrowsAny<FormatException>(() => setup.StoreProfile("127.0.0.1-local",
                    new ControllerUrl(new Uri("https://127.0.0.1:27200")), new CredentialProvider("local", "local", false, new Credentials()), null));
                // Only the old profile id is listed afterwards, and the stored credentials are
                // still there.
                Assert.Equal(new[] { "1" }, storage.FetchProfileIds());
                Assert.NotNull(storage.FetchCredentials());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static string SelectedProfile(JObject model) => (string) model.SelectToken("appSettings.selectedProfile");

        private static string[] Profiles(JObject model) => model.SelectToken("appSettings.profiles").Values<string>().ToArray();
    }
}
