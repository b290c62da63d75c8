/*
 * Login flow against the controller. It checks or initializes the controller, then logs in with
 * LoginData or onboards with an OTP. InitializeController returns the resolved identity provider
 * and a new certificate string through out parameters.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerLoginApi
    {
        bool IsControllerInitialized();

        void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
            string identityProviderName, out IdentityProvider identityProvider, out string newCertificate);

        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        /// <summary>
        /// canceled is passed by ref, so the method can both read the caller's flag and change it.
        /// </summary>
        void LoginWithOnBoardingOtp(LoginData loginData, string otp, ref bool canceled);

        IOtpSeed InitializeOnBoardingOtpSeed();

        void CleanUp();
    }
}
