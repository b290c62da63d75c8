/*
 * Exercises the Empower UI contract in both directions through EmpowerModel. Tests request actions
 * on ActionCenter, wait until a setModel shows the expected view, and read the fields the UI would
 * render. The incoming test sends answers and checks action state and RPC error codes. The login
 * view reflects one pending login action at a time, so each is removed before the next. The
 * connected view lists all pending user actions, except while renewals are pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Security.Tests.EndToEnd;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.Ui
{
    /// <summary>
    /// LoginView and ConnectedView as the UI reads them: actions requested through ActionCenter.RequestNewInput, the model
    /// built by EmpowerOutgoingContractLogic, and the UI's answers through EmpowerIncomingContractLogic.
    /// </summary>
    public class EmpowerViewTests
    {
        /// <summary>
        /// One remedy is shared by the OTP and password actions. Its display name is what the
        /// mfaCode action reports as source.
        /// </summary>
        private static readonly RemedyProperties Remedy = new RemedyProperties("mfa", Guid.NewGuid(), "Corp MFA");

        [Fact]
        public void LoginViewShowsEachLoginActionKind()
        {
            using var ui = new EmpowerModel();
            // Requests the action, waits for a login view of the matching login type, then removes
            // the request so the next call starts with nothing pending. It returns viewData.
            JObject Login(IAction action, string type)
            {
                ui.ActionCenter.RequestNewInput(action);
                // Every call produces a login view, so matching the login type is what separates
                // one call's model from the previous one.
                var model = ui.WaitForModel(m => (string) m["view"] == "login" && TestClient.LoginType(m) == type);
                ui.ActionCenter.RemoveRequest(action);
                return (JObject) model["viewData"];
            }

            var credentials = Login(new CredentialsLoginAction
            {
                Username = "alice", RememberMe = true, UseStoredCredentials = true,
                ErrorMessage = new ErrorMessage("Wrong password"), LogoutErrorMessage = new ErrorMessage("Signed out by the administrator")
            }, "credentials");
            // ErrorMessage appears as externalErrorMessage and LogoutErrorMessage as
            // logoutMessage.
            Assert.Equal(("alice", true, true, "Wrong password", "Signed out by the administrator"),
                ((string) credentials["login"]["username"], (bool) credentials["login"]["rememberMe"], (bool) credentials["login"]["useStoredCredentials"],
                    (string) credentials["login"]["externalErrorMessage"], (string) credentials["login"]["logoutMessage"]));
            Assert.True((bool) credentials["setup"]["isCreated"]);

            Assert.True((bool) Login(new SamlLoginAction { Processing = true }, "saml")["login"]["externalProcessing"]);

            var certificateAction = new CertificateLoginAction
            {
                Certificates = new List<SecureCertificate>
                {
                    new SecureCertificate { Name = "alice", Id = "AB12", Issuer = "Corp CA", SubjectAlternativeName = "alice@corp" },
                    new SecureCertificate { Name = "bob", Id = "CD34", Issuer = "Corp CA" }
                }
            };
            // The second certificate is selected, so the reported selection cannot just be the
            // first in the list.
            certificateAction.SetCertificateThumbprint("CD34");
            var certificate = (JObject) Login(certificateAction, "certificate")["login"]["certificateLogin"];
            Assert.Equal("CD34", (string) certificate["selectedCertificateThumbprint"]);
            // A certificate's Id is reported as its thumbprint.
            Assert.Equal(("AB12", "alice", "Corp CA", "alice@corp"), ((string) certificate["certificates"][0]["thumbprint"],
                (string) certificate["certificates"][0]["name"], (string) certificate["certificates"][0]["issuer"], (string) certificate["certificates"][0]["subjectAlternativeName"]));

            var code = Login(new OnBoardingOtpAction
            {
                Message = "Scan the code", Secret = "JBSWY3DP", Barcode = "data:image/png;base64,iVBO", OtpAuthUrl = "otpauth://totp/alice",
                ErrorMessage = new ErrorMessage("Invalid code"), ExtraErrorMessage = new ErrorMessage("Try again")
            }, "mfaCode");
            // ErrorMessage and ExtraErrorMessage are joined with " - " into one
            // externalErrorMessage.
            Assert.Equal(("Scan the code", "JBSWY3DP", "data:image/png;base64,iVBO", "otpauth://totp/alice", "Invalid code - Try again"),
                ((string) code["mfa"]["otpMessage"], (string) code["mfa"]["otpSecret"], (string) code["mfa"]["otpBarcode"], (string) code["mfa"]["otpUrl"],
                    (string) code["login"]["externalErrorMessage"]));
            // One action type gives different login types by its flags: Push gives mfaPush, FIDO2
            // gives mfaFido2, FIDO2 with a PIN gives mfaFido2Pin, and otherwise mfaCode.
            Login(new OnBoardingOtpAction { Push = true }, "mfaPush");
            Login(new OnBoardingOtpAction { FIDO2 = true }, "mfaFido2");
            Login(new OnBoardingOtpAction { FIDO2 = true, FIDO2PinRequired = true }, "mfaFido2Pin");
        }

        [Fact]
        public void ConnectedViewShowsEachUserActionKind()
        {
            using var ui = new EmpowerModel();
            // The status is set first so the models show the connected view.
            ui.ActionCenter.ConnectionStatus = ConnectionStatus.Connected;
            var seed = new OtpSeedInformationAction("Add this seed", "JBSWY3DP", "barcode", "otpauth://totp/alice");
            var message = new DisplayMessageAction("message-1", "Maintenance tonight");
            var reason = new ReasonAction("reason-1", "reason", "Why do you need access?", "Lab");
            // One action of each user action kind. The wait below counts them to know all have
            // arrived.
            var actions = new IAction[]
            {
                message,
                reason,
                new OtpAction("otp-1", "Enter the code", Remedy) { Secret = "JBSWY3DP", Barcode = "barcode", OtpUrl = "otpauth://totp/alice" },
                new OtpAction("otp-2", "Approve on your phone", Remedy) { Push = true, Secret = "hidden" },
                new OtpAction("otp-3", "Touch your key", Remedy) { FIDO2 = true, FIDO2PinRequired = true },
                new NewClientUpdateAction { UpdateLink = "https://update.corp/client.pkg", IsDownloading = true, IsInformed = true },
                new PasswordExpirationAction("Your password expires", DateTime.Now.AddDays(2.5).ToString("o")),
                new UnsupportedShortcutAction("ssh://jump.corp"),
                new MotdAction("Welcome to the lab"),
                seed,
                new EnterPasswordSamlAction("password-saml", "saml-idp", "Sign in again", Remedy),
                new EnterPasswordCredentialsAction("password-credentials", "Enter your password", Remedy),
                new EnterPasswordCertificateAction("password-certificate", "Confirm with your certificate", Remedy, () => null)
            };
            foreach (var action in actions)
            {
                ui.ActionCenter.RequestNewInput(action);
            }

            // The ?. lets models that have no userActions yet fail the condition instead of
            // throwing.
            var model = ui.WaitForModel(m => (string) m["view"] == "connected" && m.SelectToken("viewData.userActions")?.Count() == actions.Length);
            // Captures the variable model, not its value, so after each reassignment below Action
            // reads the newest model.
            JObject Action(string type) => TestClient.UserAction(model, type);
            // show is false because ShowFullscreen has not been set yet.
            Assert.Equal(("message-1", "Maintenance tonight", false), ((string) Action("displayMessage")["id"], (string) Action("displayMessage")["message"], (bool) Action("displayMessage")["show"]));
            // With no ErrorMessage, the error field is an empty string, not null.
            Assert.Equal(("Lab", "Why do you need access?", ""), ((string) Action("reason")["source"], (string) Action("reason")["message"], (string) Action("reason")["error"]));
            Assert.Equal(("Corp MFA", "JBSWY3DP", "barcode", "otpauth://totp/alice"),
                ((string) Action("mfaCode")["source"], (string) Action("mfaCode")["secret"], (string) Action("mfaCode")["barcode"], (string) Action("mfaCode")["otpUrl"]));
            // A push action hides its secret even though one was set.
            Assert.Null(Action("mfaPush")["secret"]);
            Assert.Equal("otp-3", (string) Action("mfaFido2Pin")["id"]);
            Assert.Equal(("https://update.corp/client.pkg", true, true),
                ((string) Action("clientUpdate")["updateLink"], (bool) Action("clientUpdate")["isDownloading"], (bool) Action("clientUpdate")["isInformed"]));
            // About 2.5 days remain by the time the model is built, and it shows as "3", so a part
            // day counts up.
            Assert.Equal("3", (string) Action("passwordExpiration")["expirationDays"]);
            Assert.Equal("ssh://jump.corp", (string) Action("unsupportedShortcut")["source"]);
            Assert.Equal(("motd", "Welcome to the lab"), ((string) Action("motd")["id"], (string) Action("motd")["message"]));
            Assert.Equal("Add this seed", (string) Action("otpSeedInformation")["message"]);
            // The seed action reaches UserInputReceived without any answer from the UI. This
            // happens asynchronously, so it is polled.
            TestClient.WaitFor(() => seed.State == ActionState.UserInputReceived);
            Assert.Equal("saml-idp", (string) Action("enterPasswordSaml")["providerName"]);
            Assert.Equal("Enter your password", (string) Action("enterPasswordCredentials")["message"]);
            Assert.Equal("password-certificate", (string) Action("enterPasswordCertificate")["id"]);

            // Full-screen and error are shown in the next model only.
            message.ShowFullscreen = true;
            reason.ErrorMessage = new ErrorMessage("Too short");
            ui.ActionCenter.RequestNewInput(reason);
            // The wait targets the reason error, and the fullscreen flag is then read from that
            // same model.
            model = ui.WaitForModel(m => (string) TestClient.UserAction(m, "reason")["error"] != "");
            Assert.Equal((true, "Too short"), ((bool) Action("displayMessage")["show"], (string) Action("reason")["error"]));

            var renewals = new IAction[] { new RenewCredentialsAction(), new RenewSamlTokenAction("saml-idp") };
            foreach (var renewal in renewals)
            {
                ui.ActionCenter.RequestNewInput(renewal);
            }
            // While renewals are pending, only these two appear, and every other user action is
            // left out.
            model = ui.WaitForModel(m => m.SelectToken("viewData.userActions").Count() == 2);
            // They appear in the order they were requested.
            Assert.Equal(new[] { "renewCredentials", "renewSaml" }, model.SelectToken("viewData.userActions").Select(action => (string) action["type"]));
            // The renewSaml message is the resource title, not text carried by the action.
            Assert.Equal(("saml-idp", NotificationMessages.ReauthenticateTitle), ((string) Action("renewSaml")["providerName"], (string) Action("renewSaml")["message"]));

            foreach (var renewal in renewals)
            {
                ui.ActionCenter.RemoveRequest(renewal);
            }
            // With the renewals removed, the full list comes back, but without the earlier
            // fullscreen flag and reason error.
            model = ui.WaitForModel(m => m.SelectToken("viewData.userActions").Count() == actions.Length);
            Assert.False((bool) Action("displayMessage")["show"]);
            Assert.Equal("", (string) Action("reason")["error"]);
        }

        [Fact]
        public void IncomingContractsAnswerByViewKindAndActionId()
        {
            using var ui = new EmpowerModel();
            // Built on the same EmpowerActionCenter, so answers reach the actions requested
            // through ui.ActionCenter.
            var incoming = new EmpowerIncomingContractLogic(ui.Empower);
            // Returns the error code of the LocalRpcException the call must throw.
            int ErrorCode(Func<object> call) => Assert.Throws<LocalRpcException>(call).ErrorCode;
            object LoginAlice() => incoming.ContractResponse(new LoginCredentialsContractLogic(
                new LoginCredentialsContract { Username = "alice", Password = "alice-pass", RememberMe = true }));
            object Reason(string id) => incoming.ContractResponse(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = "Audit" }));

            var saml = new SamlLoginAction();
            ui.ActionCenter.RequestNewInput(saml);
            // A credentials answer while only a SAML login is pending is refused with -101, and
            // the SAML action keeps waiting.
            Assert.Equal(-101, ErrorCode(LoginAlice));
            Assert.Equal(ActionState.WaitingForUserInput, saml.State);
            ui.ActionCenter.RemoveRequest(saml);
            var credentials = new CredentialsLoginAction { ErrorMessage = new ErrorMessage("Wrong password") };
            ui.ActionCenter.RequestNewInput(credentials);
            // The answer fills the action's username, password and remember-me, moves it to
            // UserInputReceived and clears its earlier error message.
            Assert.Equal(true, LoginAlice());
            Assert.Equal(("alice", "alice-pass", true, ActionState.UserInputReceived, null),
                (credentials.Username, credentials.Password, credentials.RememberMe, credentials.State, credentials.ErrorMessage));

            var reason = new ReasonAction("reason-1", "reason", "Why?", "Lab");
            ui.ActionCenter.RequestNewInput(reason);
            ui.ActionCenter.RequestNewInput(new DisplayMessageAction("message-1", "Hello"));
            // An unknown id gives -2. An id that belongs to an action of another kind gives -1 and
            // leaves the reason action waiting.
            Assert.Equal(-2, ErrorCode(() => Reason("no-such-action")));
            Assert.Equal(-1, ErrorCode(() => Reason("message-1")));
            Assert.Equal(ActionState.WaitingForUserInput, reason.State);
            Assert.Equal(true, Reason("reason-1"));
            Assert.Equal(("Audit", ActionState.UserInputReceived), (reason.Reason, reason.State));
        }
    }
}
