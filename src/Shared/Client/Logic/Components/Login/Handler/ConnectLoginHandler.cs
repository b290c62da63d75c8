/*
 * Base class for login handlers that authenticate against the controller. Login initializes the
 * controller connection when needed and then submits LoginData through the login API, using
 * display messages chosen by each subclass. Subclasses call Login from their input handling and
 * catch the two exception types it lets out: OnBoardingOtpException and ErrorMessageException.
 */
using System.IO;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : ILoginAction, new()
    {
        protected readonly IControllerLoginApi LoginApi;
        protected readonly LoginData LoginData;

        private readonly AuthenticationDisplayMessages _displayMessages;

        /// <summary>
        /// Uses the generic authentication messages when a subclass passes none.
        /// </summary>
        protected ConnectLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi loginApi, LoginData loginData)
            : this(actionCenter, loginApi, loginData, new AuthenticationDisplayMessages())
        {
        }

        protected ConnectLoginHandler(IActionCenterProvider actionCenter,
            IControllerLoginApi loginApi, LoginData loginData, AuthenticationDisplayMessages displayMessages)
            : base(actionCenter)
        {
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        protected void Login()
        {
            try
            {
                // The controller is initialized only when the API reports it is not yet
                // initialized. Both out values are discarded.
                if (!LoginApi.IsControllerInitialized())
                {
                    LoginApi.InitializeController(LoginData.ControllerUrl, null, LoginData.IdentityProvider.DisplayName, out _, out _);
                }

                LoginApi.Login(LoginData, _displayMessages);
            }
            catch (OnBoardingOtpException e)
            {
                // The OTP message is recorded on LoginData before rethrowing, so it is set before
                // any caller handles the exception.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                throw;
            }
            catch (IOException)
            {
                throw new ErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
            }
        }

        /// <summary>
        /// Callers store the returned seed on LoginData before finishing in the OnBoardingOtp
        /// state.
        /// </summary>
        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed();
        }
    }
}
