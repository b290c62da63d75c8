/*
 * End-to-end tests that drive alice's connected session through the UI websocket link and check
 * the pushed model, the data folder and what the hosts received. Every test in the class shares
 * one AliceSession fixture and its client, so anything one test leaves in the model, such as an
 * unanswered user action, is seen by the next. Most tests call a UI method, then poll with
 * WaitForModel until an action of a given type appears or an action id disappears, found under
 * viewData.userActions by TestClient.UserAction and Action. Settings reads settings.json from disk
 * to confirm persistence, and one update test builds its own update logic on a temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Hosts;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.EndToEnd
{
    /// <summary>The jobs of a connected session (jobs.md J24, J32–J37, J40, J41, J44, J47), on alice's session.</summary>
    public class SessionTests : IClassFixture<AliceSession>
    {
        /// <summary>
        /// The fixture's client, created once for the class rather than per test.
        /// </summary>
        private readonly TestClient _client;

        public SessionTests(AliceSession session)
        {
            _client = session.Client;
        }

        private UiConnection Ui => _client.Ui;

        /// <summary>
        /// Most expected values are read from this parsed hosts configuration rather than written
        /// into the tests.
        /// </summary>
        private HostsConfig Config => _client.Hosts.Config;

        [Fact]
        public void ConnectedViewShowsTheSitesEntitlementsAndSessionDetails()
        {
            // The session is already signed in by the fixture; this only waits until the pushed
            // model shows the connected view.
            var model = Ui.WaitForModel(m => (string) m["view"] == "connected");

            // Keyed by site name; ToDictionary throws on a duplicate name, and a site of alice's
            // missing from the model makes the lookups below throw, failing the test either way.
            var sites = model.SelectToken("viewData.sites").ToDictionary(site => (string) site["name"]);
            // Only alice's configured sites are checked; extra sites in the model would not fail
            // this loop.
            foreach (var name in Config.FindUser("alice").Sites)
            {
                var expected = Config.FindSite(name);
                Assert.Equal(expected.ShortName, (string) sites[name]["shortName"]);
                Assert.Equal(expected.Description, (string) sites[name]["description"]);
                Assert.Equal(expected.Entitlements.Count, (int) sites[name]["entitlementCount"]);
                // Any of the site's configured gateways is accepted as the one the model reports.
                Assert.Contains((string) sites[name]["gateway"], expected.Gateways.Select(gateway => gateway.Name));
            }
            // Entitlements are compared as sorted "site/name" strings, so their order in the model
            // doesn't matter, but the set must match exactly.
            Assert.Equal(new[] { "lab/lab-ssh", "office/intranet", "office/office-ping" },
                model.SelectToken("viewData.entitlements").Select(e => $"{e["site"]}/{e["name"]}").OrderBy(e => e));
            Assert.True((bool) model.SelectToken("sessionDetails.connected"));
            // The address the controller allocated to alice at her first site, as the driver reports it.
            Assert.Equal("100.64.1.2", (string) model.SelectToken("sessionDetails.ip4"));
        }

        [Fact]
        public void MessageOfTheDayStaysUntilAnswered()
        {
            // WaitForAction blocks until the model holds a motd action and returns it.
            var motd = WaitForAction("motd");
            Assert.Equal(Config.MessageOfTheDay, (string) motd["message"]);

            // The answer is keyed by the action id; WaitUntilGone then polls until that id is no
            // longer among the model's user actions.
            Assert.True((bool) Ui.Call("respondMotd", new { id = (string) motd["id"] }));
            WaitUntilGone((string) motd["id"]);
        }

        [Fact]
        public void PasswordExpiryWarningShowsTheDaysLeftUntilAnswered()
        {
            var warning = WaitForAction("passwordExpiration");
            // The model carries the days as a string, so the configured number goes through
            // ToString: a value of 5 must appear as "5".
            Assert.Equal(Config.FindUser("alice").PasswordExpiresInDays.ToString(), (string) warning["expirationDays"]);

            // The expiry warning is answered through the generic respondMessage rather than a
            // method of its own.
            Assert.True((bool) Ui.Call("respondMessage", new { id = (string) warning["id"] }));
            WaitUntilGone((string) warning["id"]);
        }

        [Fact]
        public void DeviceScriptIsSavedRunAndItsOutputSentAsItsClaim()
        {
            // Single fails the test if the configuration has no script named "posture" or more
            // than one.
            var script = Config.DeviceScripts.Single(s => s.Name == "posture");
            // The client is expected to save each script under the data folder's scripts directory
            // with its configured filename.
            var path = Path.Combine(_client.Options.DataFolder, "scripts", script.Filename);
            Assert.Equal(script.Content, File.ReadAllText(path));
            // The saved script must carry the owner-execute bit; File.GetUnixFileMode is not
            // supported on Windows, so this check needs a Unix host.
            Assert.True(File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute));

            // posture.sh prints "compliant": the runScript claim "posture" the gateways get with alice's tokens.
            TestClient.WaitFor(() => _client.Hosts.Received("office").Select(UntrustedClaims)
                .Any(claims => (string) claims?["posture"] == "compliant"));
        }

        [Fact]
        public void AppShortcutOpensWithTheUrlHandlerElseOffersTheUnsupportedShortcutAction()
        {
            // The chosen office shortcut is available and has no remedies, so triggering it should
            // launch without a prior question.
            var intranet = PushApps("office", app => (bool) app["isAvailable"] && !app["remedies"].Any());
            var id = (string) intranet["id"];

            using (var desktop = Desktop.WithUrlHandler())
            {
                // With a URL handler present, triggering the shortcut must open the app's uri,
                // which the handler records in Opened.
                Assert.True((bool) Ui.Call("appTriggered", new { id }));
                TestClient.WaitFor(() => desktop.Opened.Contains((string) intranet["uri"]));
            }

            using (Desktop.WithoutUrlHandler())
            {
                // Without a URL handler the same trigger yields an unsupportedShortcut action,
                // whose source is the app's name.
                Ui.Call("appTriggered", new { id });
                var unsupported = WaitForAction("unsupportedShortcut");
                Assert.Equal((string) intranet["name"], (string) unsupported["source"]);
                Assert.True((bool) Ui.Call("respondUnsupportedShortcut", new { id = (string) unsupported["id"] }));
                WaitUntilGone((string) unsupported["id"]);

                // Dismissing it is the other way out: deactivateUserAction.
                Ui.Call("appTriggered", new { id });
                // A new trigger is needed because the previous action was answered and has left
                // the model.
                unsupported = WaitForAction("unsupportedShortcut");
                Assert.True((bool) Ui.Call("activateUserAction", new { id = (string) unsupported["id"] }));
                // Activation comes first; deactivating the activated action must remove it just as
                // answering did.
                Assert.True((bool) Ui.Call("deactivateUserAction", new { id = (string) unsupported["id"] }));
                WaitUntilGone((string) unsupported["id"]);
            }

            // An unknown action id comes back as a JSON-RPC error, which UiConnection.Call raises
            // as RemoteInvocationException.
            Assert.Throws<RemoteInvocationException>(() => Ui.Call("deactivateUserAction", new { id = "no-such-action" }));
        }

        [Fact]
        public void AppRemedyComesBeforeTheLaunchAndAppCanceledDropsTheLaunch()
        {
            // A "Reason" remedy makes the client ask for a reason, shown with this Message, before
            // launching the app.
            var remedy = new AppRemedyContract
            {
                Method = "Reason", Active = true,
                Params = new AppRemedyParamsContract
                {
                    ClaimsSuffix = "intranet", Message = "Why do you need the intranet?", ActionIdentifier = Guid.NewGuid().ToString()
                }
            };
            // The remedy is attached to the intranet entitlement; the wait is for an office
            // shortcut that now lists remedies.
            var id = (string) PushApps("office", app => app["remedies"].Any(), "intranet", remedy)["id"];

            using (Desktop.WithoutUrlHandler())
            {
                // Canceled: the reason is still asked for and taken, but nothing is launched after it.
                Ui.Call("appTriggered", new { id });
                var reason = WaitForAction("reason");
                Assert.Equal(remedy.Params.Message, (string) reason["message"]);
                // appCanceled is sent while the reason action is still open, before it is
                // answered, which is the order under test.
                Assert.True((bool) Ui.Call("appCanceled"));
                Assert.True((bool) Ui.Call("respondReason", new { id = (string) reason["id"], reason = "Weekly report" }));
                WaitUntilGone((string) reason["id"]);
                // Appears polls for three seconds; false means no unsupportedShortcut action
                // showed up, so no launch followed the canceled trigger.
                Assert.False(Appears(() => TestClient.UserAction(Ui.Model, "unsupportedShortcut") != null, 3));

                // Not canceled: the launch (no URL handler here: the unsupported-shortcut action) follows the answer.
                Ui.Call("appTriggered", new { id });
                reason = WaitForAction("reason");
                // While the reason is unanswered there is no launch yet, showing that the remedy
                // comes before it.
                Assert.Null(TestClient.UserAction(Ui.Model, "unsupportedShortcut"));
                Ui.Call("respondReason", new { id = (string) reason["id"], reason = "Weekly report" });
                var unsupported = WaitForAction("unsupportedShortcut");
                // Answering the unsupported-shortcut action leaves none behind for the other tests
                // on this session.
                Ui.Call("respondUnsupportedShortcut", new { id = (string) unsupported["id"] });
            }
        }

        [Fact]
        public void ClientUpdateIsDownloadedAndStartedOnRequestOrShowsWhyNot()
        {
            // The downloaded installer is expected under the data folder's installer directory
            // with the configured filename.
            var installer = Path.Combine(_client.Options.DataFolder, "installer", Config.ClientUpdate.Filename);
            var id = (string) WaitForAction("clientUpdate")["id"];
            // The file content is read only after the clientUpdate action has appeared in the
            // model.
            Assert.Equal(Config.ClientUpdate.Content, File.ReadAllText(installer));
            // A pending update is recorded in settings.json as hasPendingVersionUpdate.
            Assert.True((bool) Settings()["hasPendingVersionUpdate"]);

            // There is no bundle for "xx": messages fall back to English.
            Assert.True((bool) Ui.Call("setLocale", new { locale = "xx-YY" }));
            using (Desktop.WithoutUrlHandler())
            {
                Assert.True((bool) Ui.Call("respondClientUpdate", new { id }));
                // Without a URL handler the installer can't be opened, and the error text is the
                // English one because the locale has no bundle.
                Ui.WaitForModel(m => (string) Action(m, id)?["error"] == "The program could not be started.");
                // A failed start marks the action as informed, so it stays in the model showing
                // the error.
                Assert.True((bool) Action(Ui.Model, id)["isInformed"]);
            }

            using (var desktop = Desktop.WithUrlHandler())
            {
                // The same action id is answered again; a failed start didn't consume it.
                Assert.True((bool) Ui.Call("respondClientUpdate", new { id }));
                TestClient.WaitFor(() => desktop.Opened.Contains(installer));
            }
            // A successful start clears the pending flag on disk.
            Assert.False((bool) Settings()["hasPendingVersionUpdate"]);
            // The action stays in the model with isInformed false or absent; a missing value
            // counts as false.
            Ui.WaitForModel(m => Action(m, id) is JObject update && !(update.Value<bool?>("isInformed") ?? false));
        }

        [Fact]
        public void ClientUpdateThatIsNotFoundOrCannotBeSavedEndsInAnErrorAndTheNextDownloadRuns()
        {
            // The client update logic of Program.CreateApp on a data folder of its own, against the stand-ins' downloads.
            var folder = Directory.CreateTempSubdirectory("security-update-").FullName;
            try
            {
                // These objects work on the temporary folder, apart from the running client's data
                // folder.
                var settings = new FileSettingsManager(folder);
                var updateLogic = new OpenInstallerVersionUpdateLogic(settings);
                // State changes are queued from the update logic's event so Next can take them in
                // order as they arrive.
                var states = new BlockingCollection<UpdateClientState>();
                updateLogic.UpdateStateChanged += result => states.Add(result.State);
                // Each Next waits up to 30000 ms for one state and throws TimeoutException if none
                // comes.
                UpdateClientState Next() => states.TryTake(out var state, 30000) ? state : throw new TimeoutException("no update state");
                // Downloads are served by the hosts' HTTP port on loopback.
                var downloads = $"http://127.0.0.1:{_client.Hosts.HttpPort}/downloads/";

                // A 404 is no installer.
                updateLogic.TriggerVersionUpdate(downloads + "no-such-update.sh");
                // A 404 from the server gives Downloading then Error.
                Assert.Equal(new[] { UpdateClientState.Downloading, UpdateClientState.Error }, new[] { Next(), Next() });
                // A failed download leaves no installer file behind and no pending update flag.
                Assert.False(File.Exists(Path.Combine(settings.InstallerDownloadTemporaryPath, "no-such-update.sh")));
                Assert.False(settings.HasPendingVersionUpdate);

                // No folder to save it in: an error, and the download after it still runs.
                Directory.Delete(settings.InstallerDownloadTemporaryPath);
                // Even the real installer ends in Error when the temporary download folder is
                // missing.
                updateLogic.TriggerVersionUpdate(downloads + Config.ClientUpdate.Filename);
                Assert.Equal(new[] { UpdateClientState.Downloading, UpdateClientState.Error }, new[] { Next(), Next() });
                // Recreating the folder and triggering again shows the earlier failure didn't stop
                // a new download from reaching Complete.
                Directory.CreateDirectory(settings.InstallerDownloadTemporaryPath);
                updateLogic.TriggerVersionUpdate(downloads + Config.ClientUpdate.Filename);
                Assert.Equal(new[] { UpdateClientState.Downloading, UpdateClientState.Complete }, new[] { Next(), Next() });
                Assert.Equal(Config.ClientUpdate.Content,
                    File.ReadAllText(Path.Combine(settings.InstallerDownloadTemporaryPath, Config.ClientUpdate.Filename)));
            }
            finally
            {
                // Recursive delete removes the settings and any downloaded installer with the
                // folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AutoStartAndAutoSamlArePersistedInTheDataFolder()
        {
            Assert.True((bool) Ui.Call("setAutoStart", new { autoStart = true }));
            Assert.True((bool) Ui.Call("setAutoSaml", new { autoSaml = true }));
            // Settings reads settings.json directly, so these checks see what was written to disk,
            // not just the model.
            Assert.True((bool) Settings()["autoStart"]);
            Assert.True((bool) Settings()["autoSaml"]);
            // The model must reflect both switches as well.
            Ui.WaitForModel(m => (bool) m.SelectToken("appSettings.autoStart") && (bool) m.SelectToken("appSettings.autoSaml"));

            // Turning both off again must also be written to disk.
            Ui.Call("setAutoStart", new { autoStart = false });
            Ui.Call("setAutoSaml", new { autoSaml = false });
            Assert.False((bool) Settings()["autoStart"]);
            Assert.False((bool) Settings()["autoSaml"]);
        }

        [Fact]
        public void DriverGetsFipsModeAndItsPauseAndResumeKeepTheSession()
        {
            // alice's sign-in answer carries fipsEnabled (hosts.json "fips").
            TestClient.WaitFor(() => _client.Hosts.Driver.FipsEnabled);

            // On this platform (NullPlatformTools) a driver pause changes nothing: the sites stay deployed and connected.
            Assert.True(_client.Hosts.Driver.Pause());
            Assert.True(_client.Hosts.Driver.Resume());
            // Both of alice's sites remain deployed after the pause and resume.
            Assert.Equal(new[] { "lab", "office" }, _client.Hosts.Driver.DeployedSites.OrderBy(site => site));
            // Notify returns the sessions that got the message; one of them must be alice's,
            // showing the session survived the pause.
            Assert.Contains(_client.Hosts.Notify("office", "display-message",
                new DisplayMessageContract { Message = "Still there?", ActionIdentifier = Guid.NewGuid().ToString() }), session => session.StartsWith("alice@"));
            var message = WaitForAction("displayMessage");
            // The view is still connected after the message arrives.
            Assert.Equal("connected", (string) Ui.Model["view"]);
            // Answering the message removes it for the tests that follow.
            Ui.Call("respondMessage", new { id = (string) message["id"] });
        }

        /// <summary>Sends a site's apps from its gateways (one app with a remedy, if given) and returns the first
        /// shortcut of that site once the model shows it as wanted.</summary>
        private JObject PushApps(string site, Func<JObject, bool> shown, string remedyEntitlement = null, AppRemedyContract remedy = null)
        {
            // Notify must reach at least one session, otherwise the wait below could only time
            // out.
            Assert.NotEmpty(_client.Hosts.Notify(site, "app-update", _client.Hosts.Apps(site, remedyEntitlement, remedy)));
            // Shortcut returns the first shortcut of the site, or null when the model has no
            // appShortcuts yet.
            JObject Shortcut(JObject model) => model.SelectToken("viewData.appShortcuts")?.Children<JObject>()
                .FirstOrDefault(app => (string) app["siteName"] == site);
            // The wait goes on until that site's shortcut both exists and satisfies shown; the
            // shortcut is then taken from the returned model.
            return Shortcut(Ui.WaitForModel(m => Shortcut(m) is JObject app && shown(app)));
        }

        private JObject WaitForAction(string type)
        {
            // Waits until some model holds an action of this type, then looks it up again in the
            // model that WaitForModel returns.
            return TestClient.UserAction(Ui.WaitForModel(m => TestClient.UserAction(m, type) != null), type);
        }

        /// <summary>Whether the condition comes true within the time (for what must not happen).</summary>
        private static bool Appears(Func<bool> condition, int seconds)
        {
            // Unlike TestClient.WaitFor, running out of time returns false instead of failing an
            // assertion, for checks that something does not happen.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                // The deadline is checked only after the condition, so a condition true on the
                // last check still counts.
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        private void WaitUntilGone(string id)
        {
            // A model without viewData.userActions also counts as gone, because Action then
            // returns null.
            Ui.WaitForModel(m => Action(m, id) == null);
        }

        /// <summary>
        /// Looks an action up by id; the type is not checked.
        /// </summary>
        private static JObject Action(JObject model, string id) =>
            model.SelectToken("viewData.userActions")?.Children<JObject>().FirstOrDefault(action => (string) action["id"] == id);

        /// <summary>
        /// Parsed afresh on each call, so every check sees the file's current content.
        /// </summary>
        private JObject Settings() => JObject.Parse(File.ReadAllText(Path.Combine(_client.Options.DataFolder, "settings.json")));

        private static JToken UntrustedClaims(ControlRequest request)
        {
            // Requests without an untrustedClaimsToken give null, which callers handle with
            // claims?[...].
            var token = (string) request.Params?["untrustedClaimsToken"];
            // The token is read as base64 of UTF-8 JSON, and only its "plain" property is
            // returned.
            return token == null ? null : JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token)))["plain"];
        }
    }
}
