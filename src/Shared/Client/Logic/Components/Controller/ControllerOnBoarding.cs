/*
 * Builds the storage key for an on-boarding cookie by joining a prefix derived from the CA
 * fingerprint, the identity provider's user section and the device id with hyphens. It returns
 * null when the user section is null or empty.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using System.Text.RegularExpressions;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string DistinguishedOnBoardingCookieKey(
            string caCertificate,
            IdentityProvider provider,
            DeviceInfo deviceInfo)
        {
            var userSection = provider.CreateDistinguishedOnBoardingCookieKey();
            return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
        }

        public static string DistinguishedOnBoardingCookieKey(
            string caCertificate,
            string userSection,
            DeviceInfo deviceInfo)
        {
            if (string.IsNullOrEmpty(userSection))
            {
                return null;
            }

            var onBoardingPrefix = GetOnBoardingPrefix(caCertificate);
            return onBoardingPrefix + "-" + userSection + "-" + deviceInfo.DeviceId;
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            string fingerprint = OpenSslProvider.GetCertificateFingerprintSha256(caCertificate);
            // The regex adds a colon after every pair of characters except the last pair, so a
            // fingerprint "AB12CD" yields "onboardingcookie-ab:12:cd".
            return $"onboardingcookie-{Regex.Replace(fingerprint.ToLower(), "(..(?!$))", "$1:")}";
        }
    }
}
