/*
 * Tests on-boarding MFA for users of the mfa identity provider. SignIn posts a user's credentials
 * and waits for a given MFA view. Call makes any login RPC, asserts it returned true and waits for
 * the model to reach the named login type or the connected view. Each test then answers its own
 * kind of challenge: a TOTP code from the shown seed, a RADIUS code read from the hosts, a push
 * approval, or a FIDO2 PIN set through an environment variable.
 */
using System;
using Hosts;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests.EndToEnd
{
    /// <summary>On-boarding MFA of the users of the "mfa" identity provider, one per kind.</summary>
    public class OnBoardingTests
    {
        [Fact]
        public void TotpSeedIsShownCanBeCanceledAndSignsInWithItsCode()
        {
            using var client = new TestClient();
            client.SetUp("mfa", "credentials");
            SignIn(client, "bob", "mfaCode");
            // Cancelling returns to the credentials form; the second sign-in shows the seed that
            // the code is then computed from.
            Call(client, "cancelLogin", null, "credentials");

            var secret = (string) SignIn(client, "bob", "mfaCode").SelectToken("viewData.mfa.otpSecret");
            // Totp.Code derives the code for the current UTC time from the seed the model showed.
            Call(client, "loginMfaCode", new { pin = Totp.Code(secret, DateTime.UtcNow) }, "connected");
        }

        [Fact]
        public void RadiusChallengeSignsInWithTheCodeSent()
        {
            using var client = new TestClient();
            client.SetUp("mfa", "credentials");
            var challenge = SignIn(client, "carol", "mfaCode");
            Assert.Equal("Enter the code sent to your phone.", (string) challenge.SelectToken("viewData.mfa.otpMessage"));
            Call(client, "loginMfaCode", new { pin = client.Hosts.RadiusCode("carol") }, "connected");
        }

        [Fact]
        public void PushIsSentAtOnceAndAgainOnRequest()
        {
            using var client = new TestClient();
            client.SetUp("mfa", "credentials");
            SignIn(client, "dave", "mfaPush");
            // WaitFor retries AnswerPush until it reports a push to answer; this one is denied,
            // which surfaces as a login error.
            TestClient.WaitFor(() => client.Hosts.AnswerPush("dave", false));
            client.Ui.WaitForModel(m => m.SelectToken("viewData.login.externalErrorMessage") != null);
            Assert.False(client.Hosts.AnswerPush("dave", true)); // no new push until the user asks for one

            Assert.True((bool) client.Ui.Call("loginMfaPush"));
            TestClient.WaitFor(() => client.Hosts.AnswerPush("dave", true));
            client.Ui.WaitForModel(m => (string) m["view"] == "connected");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Fido2KeyAsksForItsPinAndSignsIn(bool controllerAnswers)
        {
            // The PIN variable belongs to the whole process, so its earlier value is saved here
            // and put back in finally.
            var earlier = Environment.GetEnvironmentVariable("SECURITY_FIDO2_PIN");
            Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", "4711");
            try
            {
                using var client = new TestClient();
                client.SetUp("mfa", "credentials");
                SignIn(client, "erin", "mfaFido2");
                Call(client, "loginMfaFido2", null, "mfaFido2Pin");
                if (controllerAnswers)
                {
                    // Returning here still runs the finally block that restores the variable.
                    Call(client, "loginMfaFido2Pin", new { pin = "4711" }, "connected");
                    return;
                }

                // the controller is gone when the key's answer is sent: back to the sign-in with the error
                client.Hosts.Dispose();
                // After the failure the expected login type is credentials, not mfaFido2Pin.
                var model = Call(client, "loginMfaFido2Pin", new { pin = "4711" }, "credentials");
                Assert.NotNull(model.SelectToken("viewData.login.externalErrorMessage"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SECURITY_FIDO2_PIN", earlier);
            }
        }

        private static JObject SignIn(TestClient client, string user, string mfaView) =>
            Call(client, "loginCredentials", new { username = user, password = user + "-pass" }, mfaView);

        /// <summary>Calls a login method and waits for the view (login type, or "connected") it leads to.</summary>
        private static JObject Call(TestClient client, string method, object parameters, string view)
        {
            Assert.True((bool) client.Ui.Call(method, parameters));
            // The connected case is read from the view field, every other name from the login
            // type.
            return client.Ui.WaitForModel(m => (view == "connected" ? (string) m["view"] : TestClient.LoginType(m)) == view);
        }
    }
}
