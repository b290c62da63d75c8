/*
 * Turns a user-entered controller address into a normalized https base URI and pulls a config out
 * of its path. ValidateControllerUrl chains the steps: NormalizedControllerUrl splits the address
 * into a base URI and path text, ParseUrlConfig base64url-decodes and deserializes that text, and
 * each failure becomes a UrlException that carries a message for the UI.
 */
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.Text;

namespace Shared.Client.Url
{
    public static class UrlFormatter
    {
        public static Uri NormalizedControllerUrl(string controllerUrl)
        {
            return NormalizedControllerUrl(controllerUrl, out _);
        }
        public static Uri NormalizedControllerUrl(string controllerUrl, out string urlConfig)
        {
            urlConfig = null;
            // Null, empty or whitespace-only input returns null and leaves urlConfig null.
            if (string.IsNullOrWhiteSpace(controllerUrl))
            {
                return null;
            }

            if (controllerUrl.StartsWith("evsatix://", StringComparison.OrdinalIgnoreCase))
            {
                controllerUrl = controllerUrl.Replace("evsatix://", "https://", StringComparison.OrdinalIgnoreCase);
            } 
            else if (!controllerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                controllerUrl = controllerUrl.Insert(0, "https://");
            }

            // Malformed addresses return null here, before the Uri constructor could throw.
            if (!System.Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute))
            {
                return null;
            }
            var url = new System.Uri(controllerUrl.Trim());

            urlConfig = GetUrlConfig(url);

            return new System.Uri(url.GetLeftPart(UriPartial.Authority).ToLower());
        }

        public static string GetUrlConfig(System.Uri controllerUrl)
        {
            if (string.IsNullOrEmpty(controllerUrl?.LocalPath))
            {
                return null;
            }
            // Drops the leading slash of the unescaped path; a bare host has LocalPath "/", which
            // gives an empty string that ValidateControllerUrl rejects as a missing config.
            return controllerUrl.LocalPath.Substring(1);
        }

        /// <summary>
        /// Parsing base64Url per https://tools.ietf.org/html/rfc4648#section-5
        /// </summary>
        private static byte[] ParseBase64Url(string base64)
        {
            // Maps the URL-safe alphabet back to standard base64 before the padding is added.
            base64 = base64.Replace('-', '+');
            base64 = base64.Replace('_', '/');
            // Padding with equal. Replicate python's urlsafe_b64decode
            switch (base64.Length % 4)
            {
                // A remainder of 2 needs two "=" and a remainder of 3 needs one; 0 needs none, and
                // 1 can never be valid base64, so it throws.
                case 2: base64 += "==";
                    break;
                case 3: base64 += "=";
                    break;
                case 0: break;
                default:
                    throw new FormatException("Illegal base64url string!");
            }
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Parse the base64url-encoded JSON config of a controller URL.
        /// </summary>
        public static UrlConfigContract ParseUrlConfig(string configJsonBase64)
        {
            try
            {
                // Any failure in decoding or deserializing, including a null argument, is caught
                // and logged, and the method then returns null.
                var urlConfigContract = Encoding.UTF8.GetString(ParseBase64Url(configJsonBase64)).ToObject<UrlConfigContract>();
                Log.Info($"URL config parsed. SPA key name: {urlConfigContract.Spa?.Name}");
                return urlConfigContract;
            }
            catch (Exception ex)
            {
                Log.Warn($"Invalid URL config received. {ex.Message}.");
            }
            return null;
        }


        /// <summary>
        /// Validates controller URL, returns it and sets the parsed config on the urlConfig out parameter.
        /// Will throw UrlException if it is invalid.
        /// </summary>
        public static System.Uri ValidateControllerUrl(string url, out UrlConfigContract urlConfig)
        {
            // The checks run in order: an unusable address, a missing path config, an undecodable
            // config, then a config with no CA fingerprint or identity provider name. Only the
            // first failure is reported.
            var controllerUrl = NormalizedControllerUrl(url, out var configString);
            if (controllerUrl == null)
            {
                throw new UrlException("Invalid Controller URL.", DisplayMessages.InvalidControllerUrl);
            }
            if (string.IsNullOrEmpty(configString))
            {
                throw new UrlException("Received URL without config.", DisplayMessages.LoginValidationFailed);
            }
            urlConfig = ParseUrlConfig(configString);
            if (urlConfig == null)
            {
                throw new UrlException("Received invalid config in the URL.", DisplayMessages.LoginValidationFailed);
            }
            if (string.IsNullOrEmpty(urlConfig.CaFingerprint) ||
                string.IsNullOrEmpty(urlConfig.IdentityProviderName))
            {
                throw new UrlException("URL Config does not include CA Fingerprint or Identity Provider.", 
                                       DisplayMessages.UnsupportedUrl);
            }

            return controllerUrl;
        }
    }
}
