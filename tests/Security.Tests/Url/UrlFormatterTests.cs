/*
 * Checks UrlFormatter on profile URLs, which carry a custom scheme, a host and port, and a path
 * holding Base64Url-encoded JSON config. A valid URL becomes an https controller URL plus the
 * parsed config. Invalid ones raise UrlException with a technical message and a user-facing
 * DisplayMessages text, and the Message helper pairs the two for comparison.
 */
using System;
using System.Text;
using Shared.Client.Resources;
using Shared.Client.Url;
using Xunit;

namespace Security.Tests.Url
{
    public class UrlFormatterTests
    {
        /// <summary>
        /// Base64Url encoding: padding removed, '+' becomes '-' and '/' becomes '_'.
        /// </summary>
        private static string Base64Url(string json) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        [Fact]
        public void ProfileUrlGivesTheControllerAndItsConfig()
        {
            var config = Base64Url("{\"spa\":{\"name\":\"spa-1\",\"key\":\"a2V5\"},\"caFingerprint\":\"AB12\",\"identityProviderName\":\"local\",\"profileName\":\"Office\"}");

            var url = UrlFormatter.ValidateControllerUrl($"evsatix://Controller.Example.com:8443/{config}", out var urlConfig);

            // The scheme becomes https and the host is lowercased. The port is kept and the config
            // path is dropped.
            Assert.Equal(new Uri("https://controller.example.com:8443"), url);
            Assert.Equal(("AB12", "local", "Office", "spa-1", "a2V5"),
                (urlConfig.CaFingerprint, urlConfig.IdentityProviderName, urlConfig.ProfileName, urlConfig.Spa.Name, urlConfig.Spa.Key));
            // A bare address gets the https scheme and no explicit port.
            Assert.Equal(new Uri("https://10.0.0.1"), UrlFormatter.NormalizedControllerUrl("10.0.0.1"));
        }

        [Fact]
        public void InvalidProfileUrlIsRefusedWithItsMessage()
        {
            static UrlException Refused(string url) => Assert.Throws<UrlException>(() => UrlFormatter.ValidateControllerUrl(url, out _));
            const string missing = "URL Config does not include CA Fingerprint or Identity Provider.";

            // A space in the host fails as an invalid controller URL. Missing or non-JSON config
            // fails login validation, and a missing CA fingerprint or identity provider gives the
            // same unsupported-URL pair.
            Assert.Equal(("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl), Message(Refused("evsatix://bad host/x")));
            Assert.Equal(("Received URL without config.", DisplayMessages.LoginValidationFailed), Message(Refused("evsatix://127.0.0.1:8443")));
            Assert.Equal(("Received invalid config in the URL.", DisplayMessages.LoginValidationFailed),
                Message(Refused($"evsatix://127.0.0.1:8443/{Base64Url("not-json")}")));
            Assert.Equal((missing, DisplayMessages.UnsupportedUrl), Message(Refused($"evsatix://127.0.0.1:8443/{Base64Url("{\"identityProviderName\":\"local\"}")}")));
            Assert.Equal((missing, DisplayMessages.UnsupportedUrl), Message(Refused($"evsatix://127.0.0.1:8443/{Base64Url("{\"caFingerprint\":\"AB12\"}")}")));
        }

        private static (string, string) Message(UrlException error) => (error.Message, error.UserFriendlyError);
    }
}
