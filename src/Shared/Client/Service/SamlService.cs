/*
 * Serves the local SAML assertion consumer endpoint for the REST server. PathToType binds the
 * /saml path to SamlTokenContract, Execute validates the request and dispatches on the method
 * name, and post_saml URL-decodes the response, raises OnSamlTokenReceived and replies with a
 * translated HTML page read from an embedded resource. No response is produced unless a subscriber
 * is attached.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;

namespace Shared.Client.Service
{
    public delegate void SamlTokenReceived(SamlTokenContract contract);

    public class SamlTokenContract
    {
        /// <summary>
        /// Execute rejects a null or empty value with a 400 before any subscriber sees it.
        /// </summary>
        public string SAMLResponse { get; set; }
    }

    public class SamlService : IRestServerService
    {
        private const string SamlHtmlResponseSuccessStringTag = "[SUCCESS]";
        private const string SamlHtmlResponseCloseWindowStringTag = "[CLOSEWINDOW]";
        private const string SamlHtmlResponseCloseStringTag = "[CLOSE]";
        private const string SamlHtmlResponseTitleTag = "[TITLE]";
        private const string AutoSamlTag = "[AUTOSAML]";
        private const string CloseWindowScript = "window.close();";

        public SamlService(bool autoSaml)
        {
            AutoSaml = autoSaml;
        }

        private bool AutoSaml { get; }
        public event SamlTokenReceived OnSamlTokenReceived;

        public Type PathToType(HttpUri path)
        {
            // Any other path maps to null, so no contract type is bound for it.
            switch (path.Uri)
            {
                case "/saml/":
                case "/saml":
                    // http 302 redirects from /saml to /saml/
                    return typeof(SamlTokenContract);
            }

            return null;
        }

        public object Execute(string methodName, object contract, HttpHeaderDictionary headers)
        {
            switch (methodName)
            {
                // post_saml is the only method name handled; any other name gets a 404 Not Found.
                case "post_saml":
                {
                    // A contract of any other type, including null, gets a 400 "Invalid SAML
                    // request" instead of a 404.
                    if (contract is SamlTokenContract containedContract)
                    {
                        if (string.IsNullOrEmpty(containedContract.SAMLResponse))
                        {
                            return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400),
                                "Bad Request", "SAML Response may not be empty");
                        }

                        return post_saml(containedContract);
                    }

                    return new HttpResponse(GetContentTypeHeaders("text/plain"),
                        new HttpResponseCode(400), "Bad Request", "Invalid SAML request");
                }

                default:
                    return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404),
                        "Not Found", "Not Found");
            }
        }

        private HttpResponse post_saml(SamlTokenContract contract)
        {
            // With no subscriber, a warning is logged and null is returned instead of an HTTP
            // response.
            if (OnSamlTokenReceived != null)
            {
                // The contract is changed in place, so subscribers receive the URL-decoded value
                // rather than the raw form value.
                contract.SAMLResponse = WebUtility.UrlDecode(contract.SAMLResponse);
                OnSamlTokenReceived.Invoke(contract);
                
                return new HttpResponse(
                    GetContentTypeHeaders(), 
                    new HttpResponseCode(200), 
                    "OK", 
                    TranslatedHtmlResponse());
            }

            Log.Warn("Received a SAML token unexpectedly.");
            return null;
        }

        /// <summary>
        /// The default is UTF-8 HTML for the success page. Error responses pass text/plain.
        /// </summary>
        private static HttpHeaderDictionary GetContentTypeHeaders(string contentType = "text/html; charset=UTF-8")
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", contentType);
            return headers;
        }

        /// <summary>
        /// Reads an embedded html file that is used for SAML auth and replaces the user-friendly message
        /// </summary>
        private string TranslatedHtmlResponse()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The first manifest resource whose name contains html_saml_close is used. If none
            // matches, resourceName is null and GetManifestResourceStream throws
            // ArgumentNullException.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.Contains("html_saml_close"));

            using Stream stream = assembly.GetManifestResourceStream(resourceName);
            using var reader = new StreamReader(stream);
            
            // Each placeholder tag is replaced with a localized string. The AUTOSAML tag becomes a
            // window.close() script only when AutoSaml is set, so the browser page closes itself;
            // otherwise the tag is removed.
            return reader.ReadToEnd()
                .Replace(AutoSamlTag, AutoSaml ? CloseWindowScript : "")
                .Replace(SamlHtmlResponseTitleTag, DisplayMessages.SamlHttpResponseTitle)
                .Replace(SamlHtmlResponseSuccessStringTag, DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated)
                .Replace(SamlHtmlResponseCloseWindowStringTag, DisplayMessages.SamlHttpResponseCloseWindow)
                .Replace(SamlHtmlResponseCloseStringTag, DisplayMessages.SamlHttpResponseClose);
        }
    }
}
