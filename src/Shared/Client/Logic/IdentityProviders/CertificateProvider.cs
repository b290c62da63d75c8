/*
 * Lets a user sign in with a client certificate, so the login contract carries a signed payload
 * built from the stored SecureCertificate instead of a username and password. CreateSignedData
 * takes the certificate's current UTC time bytes and signs those same bytes. It then packs the
 * time, the signature and the DER certificate as Base64 strings. Whether the login needs UI input,
 * and the remember-me switch, both work through the certificate's RequiresPin flag. The handlers
 * it creates receive this provider, so they work on its certificate.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public class CertificateProvider : IdentityProvider, IRememberMe
    {
        public override string AuthenticationFailureMessage => DisplayMessages.CertificateFailed;

        [DataMember(Name = "type")]
        public override string Type => "CertificateProvider";

        [DataMember(Name = "secureCertificate")]
        public SecureCertificate SecureCertificate { get; set; }

        public CertificateProvider(string name, string displayName) : base(name, displayName)
        {
        }

        /// <summary>
        /// Data and Signature are built from one byte array, so a verifier can decode Data and
        /// check Signature against it with the public key in Certificate. Throws
        /// CryptographicException when no certificate is set or when signing yields null.
        /// </summary>
        public SignedData CreateSignedData()
        {
            if (SecureCertificate == null) {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }
            var signDataBytes = SecureCertificate.GetUtcTime();
            var base64EncodedSignedUnixTime = Convert.ToBase64String(signDataBytes);
            var signature = SecureCertificate.SignData(signDataBytes);

            if (signature == null)
            {
                throw new CryptographicException(DisplayMessages.CertificateSignError);
            }

            var base64EncodedSignature = Convert.ToBase64String(signature);
            var certificateDer = SecureCertificate.FetchDer();
            var certificateBase64 = Convert.ToBase64String(certificateDer);
            return new SignedData {
                Data = base64EncodedSignedUnixTime,
                Certificate = certificateBase64,
                Signature = base64EncodedSignature
            };
        }
        
        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            var signedData = CreateSignedData();
            var authenticationContract = new LoginContract
            {
                ProviderName = Name,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
                SignedData = signedData
            };
            return authenticationContract;
        }

        /// <summary>
        /// With no certificate this reports true, so the UI is asked to act; otherwise UI input is
        /// needed only while the certificate still requires a PIN.
        /// </summary>
        public override bool RequireUiAction => this.SecureCertificate?.RequiresPin ?? true;

        /// <summary>
        /// Remember-me is kept as the inverse of RequiresPin rather than in its own field, and
        /// reading it always gives false. Setting true clears RequiresPin, which makes
        /// RequireUiAction false; setting it while no certificate is present does nothing.
        /// </summary>
        public bool RememberMe
        {
            get => false;
            set
            {
                if (SecureCertificate == null) {
                    return;
                }
                
                SecureCertificate.RequiresPin = !value;
            }
        }
        
        /// <summary>
        /// The key is Name and the certificate name joined by a dash; it reads
        /// SecureCertificate.Name, so a certificate must be set.
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return CreateDistinguishedOnBoardingCookieKey(SecureCertificate.Name);
        }
        
        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory)
        {
            return new CertificateHandler(this);
        }
        
        public override ILoginHandler CreateLoginHandler(
            IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData
        )
        {
            return new ConnectCertificateLoginHandler(actionCenter, controllerLoginApi,this, settingsManager, secureStorage, loginData);
        }
        
        public override string ToString()
        {
            return $"Certificate: {SecureCertificate?.Name}";
        }
    }
}
