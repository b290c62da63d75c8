/*
 * Exposes user-facing error and status strings as static properties, each passing a fixed key to
 * I18NHelper.Localize on every read and returning the text for the current language. Nothing is
 * cached here, so a read after SetLanguageFromLocale yields the new language. A key missing from
 * that language's table comes back as an empty string rather than an error. Keys follow several
 * schemes (DisplayMessages.*, section-specific AuthenticationFailed entries, SamlResponse.*,
 * errorMessage.*), and a property name does not always match its key text.
 */
using Shared.Client.Resources;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Members mix public and internal visibility; only the public ones can be read from other
    /// assemblies, so changing an accessor's visibility changes who can show that message.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// Maps to the AuthenticationFailed entry of the AuthenticationDisplayMessages section; the
        /// certificate and SAML properties below use the same entry name in their own sections, so
        /// the three must be edited separately in the locale data.
        /// </summary>
        internal static string CredentialsFailed
        {
            get { return I18NHelper.Localize("AuthenticationDisplayMessages.AuthenticationFailed"); }
        }

        internal static string CertificateFailed
        {
            get { return I18NHelper.Localize("CertificateAuthenticationDisplayMessages.AuthenticationFailed"); }
        }

        internal static string SamlFailed
        {
            get { return I18NHelper.Localize("SamlAuthenticationDisplayMessages.AuthenticationFailed"); }
        }

        /// <summary>
        /// Each getter does a dictionary lookup on every read; a caller that holds on to the
        /// returned string keeps the old language's text after a language switch.
        /// </summary>
        internal static string ApiIncompatibleError
        {
            get { return I18NHelper.Localize("DisplayMessages.ApiIncompatibleError"); }
        }

        internal static string ControllerConnectionError
        {
            get { return I18NHelper.Localize("DisplayMessages.ControllerConnectionError"); }
        }

        internal static string CouldNotEstablishConnection
        {
            get { return I18NHelper.Localize("DisplayMessages.CouldNotEstablishConnection"); }
        }

        internal static string InternalError
        {
            get { return I18NHelper.Localize("DisplayMessages.InternalError"); }
        }

        /// <summary>
        /// Public, unlike most of its neighbours, so code outside this assembly can show it;
        /// renaming the key string without updating the locale bundle yields an empty message, not
        /// a compile error.
        /// </summary>
        public static string InvalidCertificateError
        {
            get { return I18NHelper.Localize("DisplayMessages.InvalidCertificateError"); }
        }

        internal static string InvalidIdentityProvider
        {
            get { return I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider"); }
        }

        internal static string InvalidControllerUrl
        {
            get { return I18NHelper.Localize("DisplayMessages.InvalidControllerUrl"); }
        }

        internal static string NotAController
        {
            get { return I18NHelper.Localize("DisplayMessages.NotAController"); }
        }

        internal static string LicenseError
        {
            get { return I18NHelper.Localize("DisplayMessages.LicenseError"); }
        }

        internal static string OnBoardingFailedError
        {
            get { return I18NHelper.Localize("DisplayMessages.OnBoardingFailedError"); }
        }

        internal static string OnBoardingRequired
        {
            get { return I18NHelper.Localize("DisplayMessages.OnBoardingRequired"); }
        }

        internal static string LogoutUserTimedOut
        {
            get { return I18NHelper.Localize("DisplayMessages.LogoutUserTimedOut"); }
        }

        internal static string NoEntitlementToken
        {
            get { return I18NHelper.Localize("DisplayMessages.NoEntitlementToken"); }
        }

        internal static string LoginFailed
        {
            get { return I18NHelper.Localize("DisplayMessages.LoginFailed"); }
        }

        /// <summary>
        /// The certificate messages from here through CertificateLibraryError all sit under the
        /// DisplayMessages section; five of them are public and three internal.
        /// </summary>
        internal static string CertificateSignError
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateSignError"); }
        }

        internal static string CertificateNotFound
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateNotFound"); }
        }

        internal static string CertificateNotSupported
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateNotSupported"); }
        }

        public static string CertificatePinNotValid
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificatePinNotValid"); }
        }

        public static string CertificateGeneralError
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateGeneralError"); }
        }

        public static string CertificateCancelled
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateCancelled"); }
        }

        public static string CertificateReaderNotSupported
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateReaderNotSupported"); }
        }

        public static string CertificateLibraryError
        {
            get { return I18NHelper.Localize("DisplayMessages.CertificateLibraryError"); }
        }

        internal static string RadiusReEnter
        {
            get { return I18NHelper.Localize("DisplayMessages.RadiusReEnter"); }
        }

        internal static string InvalidOtp
        {
            get { return I18NHelper.Localize("DisplayMessages.InvalidOtp"); }
        }

        internal static string AdditionalAuthenticationFailed
        {
            get { return I18NHelper.Localize("DisplayMessages.AdditionalAuthenticationFailed"); }
        }

        internal static string InvalidPassword
        {
            get { return I18NHelper.Localize("DisplayMessages.InvalidPassword"); }
        }

        /// <summary>
        /// The four SamlHttpResponse properties draw from the SamlResponse key section rather than
        /// DisplayMessages, so their property prefix and key prefix differ.
        /// </summary>
        internal static string SamlHttpResponseTitle
        {
            get { return I18NHelper.Localize("SamlResponse.Title"); }
        }

        internal static string SamlHttpResponseSuccessfullyAuthenticated
        {
            get { return I18NHelper.Localize("SamlResponse.SuccessfullyAuthenticated"); }
        }

        internal static string SamlHttpResponseCloseWindow
        {
            get { return I18NHelper.Localize("SamlResponse.CloseWindow"); }
        }

        internal static string SamlHttpResponseClose
        {
            get { return I18NHelper.Localize("SamlResponse.Close"); }
        }

        internal static string DefaultOnBoardingOtpMessage
        {
            get { return I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpMessage"); }
        }

        /// <summary>
        /// Public, while the plain OTP onboarding message just above is internal; the two use
        /// distinct keys and can differ in text per language.
        /// </summary>
        public static string DefaultOnBoardingOtpPushMessage
        {
            get { return I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpPushMessage"); }
        }

        internal static string PleaseContactYourAdministrator
        {
            get { return I18NHelper.Localize("DisplayMessages.PleaseContactYourAdministrator"); }
        }

        public static string ClientUpdateStartError
        {
            get { return I18NHelper.Localize("DisplayMessages.ClientUpdateStartError"); }
        }

        public static string ClientUpdateServiceError
        {
            get { return I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError"); }
        }

        /// <summary>
        /// The property name ends in Error but the key does not
        /// (DisplayMessages.FIDO2IncorrectKey); search by key string, not by property name, when
        /// locating the bundle entry. FIDO2InvalidPinError follows the same pattern.
        /// </summary>
        internal static string FIDO2IncorrectKeyError
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2IncorrectKey"); }
        }

        internal static string FIDO2UnsupportedPlatform
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2UnsupportedPlatform"); }
        }

        internal static string FIDO2InvalidPinError
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2InvalidPin"); }
        }

        internal static string FIDO2PinBlocked
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2PinBlocked"); }
        }

        internal static string FIDO2InternalError
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2InternalError"); }
        }

        internal static string FIDO2UserCancelled
        {
            get { return I18NHelper.Localize("DisplayMessages.FIDO2UserCancelled"); }
        }
        
        /// <summary>
        /// The last property using the DisplayMessages.* scheme before the errorMessage.* keys
        /// begin.
        /// </summary>
        internal static string ProcessFailedToStart
        {
            get { return I18NHelper.Localize("DisplayMessages.ProcessFailedToStart"); }
        }
      
        /// <summary>
        /// From here on keys use the lowercase errorMessage.* scheme grouped by area;
        /// LoginValidationFailed, UnsupportedUrl and LoginCertNotTrusted share one subgroup.
        /// </summary>
        internal static string LoginValidationFailed
        {
            get { return I18NHelper.Localize("errorMessage.empowerLogin.validationFailed"); }
        }

        internal static string UnsupportedUrl 
        {
            get { return I18NHelper.Localize("errorMessage.empowerLogin.unsupportedUrl"); }
        }

        internal static string LoginCertNotTrusted
        {
            get { return I18NHelper.Localize("errorMessage.empowerLogin.certNotTrusted"); }
        }

        /// <summary>
        /// The two displayName keys share the errorMessage.displayName group; the property names do
        /// not reveal the key text noEmpty or noSpecialChar, so check the key when editing the
        /// bundle.
        /// </summary>
        internal static string DisplayNameNotEmpty
        {
            get { return I18NHelper.Localize("errorMessage.displayName.noEmpty"); }
        }

        internal static string DisplayNameNoSpecialChar
        {
            get { return I18NHelper.Localize("errorMessage.displayName.noSpecialChar"); }
        }

        /// <summary>
        /// The remaining properties all read the errorMessage.jsonRpc group; each key's final
        /// segment is the camel-cased property suffix after JsonRpc or JsonRpcError, e.g.
        /// JsonRpcErrorTimeout maps to errorMessage.jsonRpc.timeout.
        /// </summary>
        internal static string JsonRpcErrorRequestFailed
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.requestFailed"); }
        }

        internal static string JsonRpcErrorInternalError
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.internalError"); }
        }

        internal static string JsonRpcErrorNotImplemented
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.notImplemented"); }
        }

        internal static string JsonRpcErrorTimeout
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.timeout"); }
        }

        internal static string JsonRpcFullUrlInvalid
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.fullUrlInvalid"); }
        }

        internal static string JsonRpcBadUriFormat
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.badUriFormat"); }
        }

        internal static string JsonRpcSamlStopServer
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.samlStopServer"); }
        }

        internal static string JsonRpcUaRequestNotFound
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.uaRequestNotFound"); }
        }

        internal static string JsonRpcLoginStateInvalid
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.loginStateInvalid"); }
        }

        /// <summary>
        /// Adding a message means adding a property here and the same key under every language in
        /// the embedded locales.json, or readers in that language get an empty string.
        /// </summary>
        internal static string JsonRpcMimeStateInvalid
        {
            get { return I18NHelper.Localize("errorMessage.jsonRpc.mimeStateInvalid"); }
        }
    }
}
