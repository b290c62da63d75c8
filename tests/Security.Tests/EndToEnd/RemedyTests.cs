/*
 * Connected-session remedy tests, grouped by how the user signed in. Three fixtures each sign one
 * user in once, through credentials, SAML or a certificate copied into the data folder, and share
 * that client across the facts of their class. Each fact counts the requests its site has already
 * received and triggers a remedy or token event through a console line or a notification. It then
 * answers the user action the model shows and waits for a later good request that proves the
 * answer. Because the client is shared, facts that change MFA kind or environment variables reset
 * them in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Hosts;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Interfaces;
using Xunit;

namespace Security.Tests.EndToEnd
{
    /// <summary>
    /// Fixture signed in through the credentials provider; one client serves every fact of the
    /// class that uses it.
    /// </summary>
    public sealed class AliceSession : SignedInSession
    {
        public AliceSession() : base(client => client.SignIn("local", "alice", "alice-pass"))
        {
        }
    }

    public sealed class SamSession : SignedInSession
    {
        /// <summary>
        /// Starts the SAML login, posts the identity provider's response to the local consumer and
        /// waits for the connected view.
        /// </summary>
        public SamSession() : base(client =>
        {
            client.SetUp("saml", "saml");
            client.Ui.Call("loginSaml");
            client.Hosts.PostSamlResponse("saml", "sam", "sam-pass");
            return client.Ui.WaitForModel(model => (string) model["view"] == "connected");
        })
        {
        }
    }

    public sealed class FrankSession : SignedInSession
    {
        public FrankSession() : base(client =>
        {
            // as the README tells a desktop user: .p12 files copied into the store; grace's needs a password and is left out
            var store = Directory.CreateDirectory(Path.Combine(client.Options.DataFolder, "certificates")).FullName;
            File.Copy(client.Hosts.UserCertificatePath("frank"), Path.Combine(store, "frank.p12"));
            File.Copy(client.Hosts.UserCertificatePath("grace"), Path.Combine(store, "grace.p12"));
            var login = client.SetUp("certificate", "certificate");
            // Assert.Single fails unless exactly one certificate is listed, and returns it for the
            // login.
            var certificate = Assert.Single(login.SelectToken("viewData.login.certificateLogin.certificates"));
            client.Ui.Call("loginCertificate", new { thumbprint = (string) certificate["thumbprint"] });
            return client.Ui.WaitForModel(model => (string) model["view"] == "connected");
        })
        {
        }
    }

    /// <summary>Remedies and token renewal of a user of the credentials provider, at the office gateways.</summary>
    public class LocalUserRemedyTests : IClassFixture<AliceSession>
    {
        /// <summary>
        /// All facts of this class watch requests from the office gateways.
        /// </summary>
        private const string Site = "office";
        private readonly TestClient _client;

        public LocalUserRemedyTests(AliceSession session)
        {
            _client = session.Client;
        }

        private UiConnection Ui => _client.Ui;

        private StandIns Hosts => _client.Hosts;

        /// <summary>
        /// Looked up on each access; facts change its Mfa and Password in place.
        /// </summary>
        private UserEntry Alice => Hosts.Config.FindUser("alice");

        [Fact]
        public void DisplayMessageStaysUntilAnswered()
        {
            // Remedy asserts the console reported the line as sent and returns the displayMessage
            // action it brought; the action stays until respondMessage.
            var id = (string) _client.Remedy("display-message office The VPN restarts at noon", "displayMessage")["id"];
            Ui.Respond("respondMessage", new { id });
            Ui.WaitGone(id);
        }

        [Fact]
        public void ReasonReachesTheGatewayInTheUntrustedClaims()
        {
            // Counting received requests first lets the wait below look only at requests that come
            // after the remedy.
            var before = Hosts.Received(Site).Count;
            var id = (string) _client.Remedy("reason office access Why do you need the intranet?", "reason")["id"];
            Ui.Respond("respondReason", new { id, reason = "Quarterly report" });
            Ui.WaitDone(id);
            // The answer comes back under plain.reason.access, from the access key in the console
            // line, inside the base64 JSON untrusted claims token.
            Hosts.WaitForRequest(Site, before, request => request.Method == "update-tokens" && request.ErrorCode == null &&
                                                          (string) UntrustedClaims(request)?.SelectToken("plain.reason.access") == "Quarterly report");
        }

        [Fact]
        public void OtpCodesEnrolATotpSeedAndAnswerARadiusChallenge()
        {
            try
            {
                var before = Hosts.Received(Site).Count;
                // The condition waits for the action that carries the TOTP seed.
                var action = _client.Remedy("otp-authentication office mfa totp Enter the code of your authenticator app", "mfaCode",
                    found => found["secret"] != null);
                // a wrong code's error stays on the action until the next answer
                Ui.Respond("respondMfaCode", new { id = (string) action["id"], pin = "000000" });
                Ui.WaitForAction("mfaCode", found => (string) found["error"] != "");
                // After a second the error must still be set on the same action, found again by id
                // in the current model.
                Thread.Sleep(1000);
                Assert.NotEqual("", (string) RemedySteps.Actions(Ui.Model).Single(found => found["id"].Equals(action["id"]))["error"]);
                Ui.Respond("respondMfaCode", new { id = (string) action["id"], pin = Totp.Code((string) action["secret"], DateTime.UtcNow) });
                Ui.WaitDone((string) action["id"]);
                // The proof appears under plainClaims otp with the suffix totp, as given in the
                // console line.
                Hosts.WaitForRemedyClaim(Site, before, "otp", "totp");

                // Switching the user's MFA to radius makes the next otp remedy a RADIUS challenge;
                // finally resets it for the other facts.
                Alice.Mfa = "radius";
                before = Hosts.Received(Site).Count;
                var id = (string) _client.Remedy("otp-authentication office mfa radius Enter the code sent to your phone", "mfaCode")["id"];
                Ui.Respond("respondMfaCode", new { id, pin = Hosts.RadiusCode("alice") });
                Ui.WaitDone(id);
                Hosts.WaitForRemedyClaim(Site, before, "otp", "radius");
            }
            finally
            {
                Alice.Mfa = null;
            }
        }

        [Fact]
        public void OtpPushAndSecurityKeyAreRetriedAtTheUsersRequest()
        {
            try
            {
                Alice.Mfa = "push";
                var before = Hosts.Received(Site).Count;
                var id = (string) _client.Remedy("otp-authentication office mfa push Approve the request on your phone", "mfaPush")["id"];
                TestClient.WaitFor(() => Hosts.AnswerPush("alice", false));
                // Waits until the denied push is no longer processing, so respondMfaPush asks for
                // a fresh push.
                Ui.WaitForAction("mfaPush", action => !(bool) action["processing"]);
                Ui.Respond("respondMfaPush", new { id });
                TestClient.WaitFor(() => Hosts.AnswerPush("alice", true));
                Ui.WaitDone(id);
                Hosts.WaitForRemedyClaim(Site, before, "otp", "push");

                // a key that cannot be reached (its folder is a file) fails until the user tries again
                Alice.Mfa = "fido2";
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_DIR", "/dev/null");
                before = Hosts.Received(Site).Count;
                _client.Remedy("otp-authentication office mfa key Use your security key", "mfaFido2");
                id = (string) Ui.WaitForAction("mfaFido2", action => !(bool) action["processing"])["id"];
                // The variable is cleared before the retry, so the retry can reach the key.
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_DIR", null);
                Ui.Respond("respondMfaFido2", new { id });
                Ui.WaitDone(id);
                Hosts.WaitForRemedyClaim(Site, before, "otp", "key");

                // The keypin remedy asks for a PIN, which is set here and sent in the response.
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", "4321");
                before = Hosts.Received(Site).Count;
                id = (string) _client.Remedy("otp-authentication office mfa keypin Use your security key", "mfaFido2Pin")["id"];
                Ui.Respond("respondMfaFido2Pin", new { id, pin = "4321" });
                Ui.WaitDone(id);
                Hosts.WaitForRemedyClaim(Site, before, "otp", "keypin");
            }
            finally
            {
                // Environment variables belong to the whole process and the session is shared, so
                // both are cleared whatever the outcome.
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_DIR", null);
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", null);
                Alice.Mfa = null;
            }
        }

        [Fact]
        public void PasswordRemedyOfTheCredentialsProvider()
        {
            var before = Hosts.Received(Site).Count;
            // The pw in the console line is the suffix the proof must carry under the password
            // claim below.
            var id = (string) _client.Remedy("password-authentication office local pw Enter your password again", "enterPasswordCredentials")["id"];
            Ui.Respond("respondEnterPassword", new { id, password = Alice.Password });
            Ui.WaitDone(id);
            Hosts.WaitForRemedyClaim(Site, before, "password", "pw");
        }

        [Fact]
        public void RevokedTokensAndRemovedSessionsGetNewTokensAtTheGateway()
        {
            var claimsToken = Hosts.ClaimsTokenAt(Site);
            var before = Hosts.Received(Site).Count;
            // timeLeft 0 revokes at once; success is an update-tokens carrying a claims token
            // other than the last one.
            Assert.NotEmpty(Hosts.Notify(Site, "token-revocation", new { timeLeft = 0, reason = "Policy changed" }));
            claimsToken = Hosts.WaitForNewClaimsToken(Site, before, "update-tokens", claimsToken);

            // the gateway forgot the session: its next update-tokens fails, and the client logs in again
            before = Hosts.Received(Site).Count;
            Assert.NotEmpty(Hosts.Notify(Site, "session-removed", new { reason = "Removed by an administrator" }));
            // After session-removed the gateway's update-tokens fails, so success shows up as a
            // new claims token on a login request.
            Hosts.WaitForNewClaimsToken(Site, before, "login", claimsToken);
        }

        [Fact]
        public void TokensAreRenewedOnANewConnectionOnceTheControllerClosedItsOwn()
        {
            var claimsToken = Hosts.ClaimsTokenAt(Site);
            var before = Hosts.Received(Site).Count;
            // The output must not report zero controller connections dropped, so the renewal below
            // has to open a new connection.
            Assert.DoesNotContain("0 controller", Hosts.RunCommand("drop-connections"));
            Assert.NotEmpty(Hosts.Notify(Site, "token-renewal-notification", new { timeLeft = 30 }));
            Hosts.WaitForNewClaimsToken(Site, before, "update-tokens", claimsToken);
        }

        [Fact]
        public void AChangedPasswordIsAskedForWhenTheTokensAreRenewed()
        {
            var claimsToken = Hosts.ClaimsTokenAt(Site);
            var before = Hosts.Received(Site).Count;
            // The changed password is not restored; other facts read Alice.Password rather than a
            // literal.
            Alice.Password = "alice-new-pass";
            Assert.NotEmpty(Hosts.Notify(Site, "token-revocation", new { timeLeft = 0, reason = "Password changed" }));
            // With the password changed, revocation brings a renewCredentials action that the test
            // answers with the new password.
            var id = (string) Ui.WaitForAction("renewCredentials")["id"];
            Ui.Respond("respondRenewCredentials", new { id, password = Alice.Password });
            Ui.WaitDone(id);
            Hosts.WaitForNewClaimsToken(Site, before, "update-tokens", claimsToken);
        }

        private static JObject UntrustedClaims(ControlRequest request)
        {
            var token = (string) request.Params["untrustedClaimsToken"];
            // The untrusted claims token is base64 of UTF-8 JSON; a request without one yields
            // null.
            return token == null ? null : JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token)));
        }
    }

    /// <summary>Re-authentication and the password remedy of a SAML user.</summary>
    public class SamlUserRemedyTests : IClassFixture<SamSession>
    {
        private const string Site = "office";
        private readonly TestClient _client;

        public SamlUserRemedyTests(SamSession session)
        {
            _client = session.Client;
        }

        [Fact]
        public void RevokedTokensAreRenewedWithANewSamlResponse()
        {
            var claimsToken = _client.Hosts.ClaimsTokenAt(Site);
            var before = _client.Hosts.Received(Site).Count;
            Assert.NotEmpty(_client.Hosts.Notify(Site, "token-revocation", new { timeLeft = 0, reason = "Policy changed" }));
            // The renewal is started by respondRenewSaml and completed by posting a new
            // identity-provider response.
            var id = (string) _client.Ui.WaitForAction("renewSaml")["id"];
            _client.Ui.Respond("respondRenewSaml", new { id });
            _client.Hosts.PostSamlResponse("saml", "sam", "sam-pass");
            _client.Ui.WaitDone(id);
            _client.Hosts.WaitForNewClaimsToken(Site, before, "update-tokens", claimsToken);
        }

        [Fact]
        public void PasswordRemedyIsAnsweredAtTheIdentityProvider()
        {
            var before = _client.Hosts.Received(Site).Count;
            // The provider field is a dash, and the answer comes from the identity provider, not
            // from a password in the response.
            var id = (string) _client.Remedy("password-authentication office - samlpw Sign in again", "enterPasswordSaml")["id"];
            _client.Ui.Respond("respondEnterPasswordSaml", new { id });
            _client.Hosts.PostSamlResponse("saml", "sam", "sam-pass");
            _client.Ui.WaitDone(id);
            _client.Hosts.WaitForRemedyClaim(Site, before, "password", "samlpw");
        }
    }

    /// <summary>Re-authentication and the password remedy of a certificate user, at the lab gateway.</summary>
    public class CertificateUserRemedyTests : IClassFixture<FrankSession>
    {
        private const string Site = "lab";
        private readonly TestClient _client;

        public CertificateUserRemedyTests(FrankSession session)
        {
            _client = session.Client;
        }

        [Fact]
        public void AMissingCertificateIsAskedForWhenTheTokensAreRenewed()
        {
            var store = new FileCertificateStore(_client.Options.DataFolder);
            var claimsToken = _client.Hosts.ClaimsTokenAt(Site);
            var before = _client.Hosts.Received(Site).Count;
            // Wiping the store before revocation leaves renewal with no certificate, so it asks
            // for one; importing it again before responding lets the renewal succeed.
            store.Wipe();
            Assert.NotEmpty(_client.Hosts.Notify(Site, "token-revocation", new { timeLeft = 0, reason = "Policy changed" }));
            var id = (string) _client.Ui.WaitForAction("renewCertificate")["id"];
            store.Import(_client.Hosts.UserCertificatePath("frank"), null);
            _client.Ui.Respond("respondRenewCertificate", new { id });
            _client.Ui.WaitDone(id);
            _client.Hosts.WaitForNewClaimsToken(Site, before, "update-tokens", claimsToken);
        }

        [Fact]
        public void PasswordRemedyIsAnsweredWithTheCertificate()
        {
            var before = _client.Hosts.Received(Site).Count;
            // The response carries only the action id; the stored certificate answers the remedy.
            var id = (string) _client.Remedy("password-authentication lab - certpw Confirm with your certificate", "enterPasswordCertificate")["id"];
            _client.Ui.Respond("respondEnterPasswordCertificate", new { id });
            _client.Ui.WaitDone(id);
            _client.Hosts.WaitForRemedyClaim(Site, before, "password", "certpw");
        }
    }
}
