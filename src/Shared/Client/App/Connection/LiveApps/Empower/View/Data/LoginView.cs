/*
 * Builds the LoginDataContract for the login screen from the current IViewAction, together with
 * the setup contract and an MFA contract. The login view type comes first from the action's
 * concrete type, then from the identity provider of the selected profile, and finally falls back
 * to "setup". Each field getter checks the action against one interface or class and returns false
 * or null when the action does not match. This lets a single action type drive every part of the
 * contract.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data {
    public class LoginView {
        /// <summary>
        /// A string-backed set of view names with a private constructor, so only these eight values
        /// exist. Each property creates a new instance on every access, so compare Value rather
        /// than the references.
        /// </summary>
        public class ViewType {
            private ViewType(string value) {
                Value = value;
            }

            public string Value { get; }

            public static ViewType Setup => new ViewType("setup");
            public static ViewType Credentials => new ViewType("credentials");
            public static ViewType Saml => new ViewType("saml");
            public static ViewType Certificate => new ViewType("certificate");
            public static ViewType MfaFido2 => new ViewType("mfaFido2");
            public static ViewType MfaFido2Pin => new ViewType("mfaFido2Pin");
            public static ViewType MfaPush => new ViewType("mfaPush");
            public static ViewType MfaCode => new ViewType("mfaCode");
        }

        private readonly EmpowerActionCenter _empowerActionCenter;

        public LoginView(EmpowerActionCenter empowerActionCenter) {
            _empowerActionCenter = empowerActionCenter;
        }

        private LoginViewContract CreateLoginContract(IViewAction viewAction) {
            // Only the string Value goes into the contract's Type field.
            string viewType = ViewFromAction(viewAction).Value;
            
            return new LoginViewContract {
                RememberMe = GetRememberMe(viewAction),
                Type = viewType,
                CertificateLogin = GetCertificateLogin(viewAction),
                ExternalProcessing = GetExternalProcessing(viewAction),
                ExternalErrorMessage = GetExternalErrorMessage(viewAction),
                LogoutMessage = GetLogoutMessage(viewAction),
                UseStoredCredentials = GetUseStoredCredentials(viewAction),
                Username = GetUsername(viewAction)
            };
        }

        /// <summary>
        /// Returns false unless the action is an authentication action.
        /// </summary>
        private static bool GetRememberMe(IViewAction viewAction) {
            if (viewAction is IAuthenticationsAction authAction) return authAction.RememberMe;
            return false;
        }
        
        /// <summary>
        /// Returns null both for non-login actions and for login actions with no logout error.
        /// </summary>
        private static string GetLogoutMessage(IViewAction viewAction) {
            if (viewAction is ILoginAction loginAction) {
                return loginAction.LogoutErrorMessage?.Message;
            }
            return null;
        }
        
        /// <summary>
        /// Stored credentials and username apply only to credentials login; every other action
        /// gives false and null.
        /// </summary>
        private static bool GetUseStoredCredentials(IViewAction viewAction) {
            if (viewAction is CredentialsLoginAction loginAction) {
                return loginAction.UseStoredCredentials;
            }
            return false;
        }
        
        private static string GetUsername(IViewAction viewAction) {
            if (viewAction is CredentialsLoginAction loginAction) {
                return loginAction.Username;
            }
            return null;
        }
        
        private static bool GetExternalProcessing(IViewAction viewAction) {
            if (viewAction is IProcessingAction processingAction) {
                return processingAction.Processing;
            }
            return false;
        }
        
        /// <summary>
        /// The ?. returns null when the login action has no current error.
        /// </summary>
        private static string GetExternalErrorMessage(IViewAction viewAction) {
            if (viewAction is ILoginAction loginAction) {
                return loginAction.GetErrorMessage()?.Message;
            }
            return null;
        }

        /// <summary>
        /// The first matching case wins. For OTP onboarding, the PIN check must come before the
        /// plain FIDO2 check: FIDO2 with PinRequired gives mfaFido2Pin, FIDO2 alone gives mfaFido2,
        /// Push without FIDO2 gives mfaPush, and neither gives mfaCode.
        /// </summary>
        private LoginView.ViewType ViewFromAction(IViewAction viewAction) {
            switch (viewAction) {
                case SamlLoginAction _:
                    return ViewType.Saml;
                case CredentialsLoginAction _:
                    return ViewType.Credentials;
                case CertificateLoginAction _:
                    return ViewType.Certificate;
                case OnBoardingOtpAction otpAction:
                    if (otpAction.FIDO2 && otpAction.FIDO2PinRequired) return ViewType.MfaFido2Pin;
                    if (otpAction.FIDO2) return ViewType.MfaFido2;
                    if (otpAction.Push) return ViewType.MfaPush;
                    return ViewType.MfaCode;
                default:
                    // We use the provider to determine view type in case our action doesn't cover it
                    
                    IdentityProvider provider = _empowerActionCenter.AppSettings.Setup.SelectedProfile.IdentityProvider;
                    return ViewFromStoredConfig(provider);
            }
        }
        
        /// <summary>
        /// A null provider matches no type pattern and falls to default, which gives the setup
        /// view.
        /// </summary>
        private LoginView.ViewType ViewFromStoredConfig(IdentityProvider provider) {
            switch (provider) {
                case CredentialProvider _:
                    return ViewType.Credentials;
                case CertificateProvider _:
                    return ViewType.Certificate;
                case SamlProvider _:
                    return ViewType.Saml;
                default:
                    return ViewType.Setup;
            }
        }

        /// <summary>
        /// Returns null for non-certificate actions. Each certificate's Id is sent as its
        /// thumbprint, and the selected thumbprint is null when no certificate is selected.
        /// </summary>
        private static CertificateLoginContract GetCertificateLogin(IViewAction viewAction) {
            if (viewAction is CertificateLoginAction certificateLoginAction) {
                return new CertificateLoginContract {
                    Certificates = certificateLoginAction.Certificates
                        .Select(cert => new CertificateContract {
                            Name = cert.Name,
                            Thumbprint = cert.Id,
                            Issuer = cert.Issuer,
                            SubjectAlternativeName = cert.SubjectAlternativeName
                        })
                        .ToList(),
                    SelectedCertificateThumbprint = certificateLoginAction.SelectedCertificate?.Id
                };
            }
            
            return null;
        }

        /// <summary>
        /// Always returns a contract. When the action is not an OTP onboarding action, every field
        /// is an empty string; otherwise the fields are copied from the action, which may itself
        /// hold nulls.
        /// </summary>
        private static MfaContract CreateMfaContract(IViewAction viewAction) {
            string otpMessage = "";
            string otpBarcode = "";
            string otpSecret = "";
            string otpAuthUrl = "";
            if (viewAction is OnBoardingOtpAction otpAction) {
                otpMessage = otpAction.Message;
                otpBarcode = otpAction.Barcode;
                otpSecret = otpAction.Secret;
                otpAuthUrl = otpAction.OtpAuthUrl;
            }

            return new MfaContract {
                OtpBarcode = otpBarcode,
                OtpMessage = otpMessage,
                OtpSecret = otpSecret,
                OtpAuthUrl = otpAuthUrl
            };
        }

        /// <summary>
        /// CreateLoginContract and CreateMfaContract read the same action independently, so a
        /// non-OTP action still gets an MFA contract with empty strings.
        /// </summary>
        public LoginDataContract GetContract(IViewAction viewAction) {
            return new LoginDataContract {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter),
                LoginView = CreateLoginContract(viewAction),
                Mfa = CreateMfaContract(viewAction)
            };
        }
    }
}
