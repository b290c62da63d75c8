/*
 * Wraps the shared LoginHandlerFactory so that each LoginLogic is built from per-call login data
 * and flags. keepActionData defaults to false, and all arguments pass through unchanged.
 */
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;

namespace Shared.Client.Logic
{
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        public LoginLogic Create(LoginData loginData, bool autoLogin, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, loginData, autoLogin, keepActionData);
        }
    }
}
