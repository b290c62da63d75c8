/*
 * Drives login one step per Process call. The first fresh call tries auto-login with handlers from
 * LoginHandlerFactory and moves to the OTP handler when a result asks for OnBoardingOtp. Later
 * calls choose a handler from the last result's state and start it, or resume the current handler
 * when its result was NeedsProcessing. Process blocks on the handler's task and returns true when
 * the state reaches LoggingIn. _handler and _loginResult carry state between calls.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginLogic : IDisposable
    {
        private readonly LoginData _loginData;
        private readonly bool _autoLogin;
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly bool _isPlap;
        /// <summary>
        /// Auto-login is tried once only; PrepareNextTask clears this flag on first use.
        /// </summary>
        private bool _autoLoginEnabled = true;
        private LoginHandlerResult _loginResult;
        private LoginState? _previousLoginState;
        private ILoginHandler _handler;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, bool autoLogin, bool isPlap)
        {
            _loginData = loginData;
            _autoLogin = autoLogin;
            _loginHandlerFactory = loginHandlerFactory;
            _isPlap = isPlap;
        }

        public void Dispose()
        {
            // Disposing finishes any active handler in the LoggingIn state.
            _handler?.Finish(LoginState.LoggingIn);
        }

        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout)
        {
            Task<LoginHandlerResult> loginResultTask;
            // A handler that asked for more processing is resumed, not replaced, and
            // UseStoredCredentials is left unchanged.
            if (_loginResult?.LoginState == LoginState.NeedsProcessing)
            {
                loginResultTask = _handler.ProcessAsync();
            }
            else
            {
                if (_isPlap)
                {
                    _loginData.UseStoredCredentials = false;
                }
                else
                {
                    // User will logout if the last token is lost or a user force logout. Invert 
                    // removeCredentialsOnLogout to convert it to useStoredCredentials
                    _loginData.UseStoredCredentials = !removeCredentialsOnLogout;
                }

                // True means auto-login reached LoggingIn, or the last result already was
                // LoggingIn, so no handler is started.
                if (PrepareNextTask(_loginData, out var errorMessage))
                {
                    return true;
                }

                // An error from auto-login takes precedence over the previous result's error.
                loginResultTask = StartNewLoginTaskAsync(errorMessage ?? _loginResult?.ErrorMessage, logoutErrorMessage);
                if (loginResultTask == null) return false;
            }

            // Reading Result blocks the caller until the handler's task completes.
            _loginResult = loginResultTask.Result;

            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        private bool PrepareNextTask(LoginData loginData, out ErrorMessage errorMessage)
        {
            errorMessage = null;
            if (_autoLoginEnabled)
            {
                _autoLoginEnabled = false;
                if (TryAutoLogin(loginData, out errorMessage))
                {
                    return true;
                }
            }
            else
            {
                // The state defaults to Login when there is no earlier result. After an
                // OnBoardingOtp result, the OTP handler is created instead.
                var newState = _loginResult?.LoginState ?? LoginState.Login;

                if (newState == LoginState.LoggingIn)
                {
                    return true;
                }

                _handler = GetHandler(loginData, newState);
                _previousLoginState = _loginResult?.LoginState;
            }

            return false;
        }

        private Task<LoginHandlerResult> StartNewLoginTaskAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
        {
            return _isPlap ? _handler.StartAsync() : _handler.StartAsync(errorMessage, logoutErrorMessage);
        }

        private bool TryAutoLogin(LoginData loginData, out ErrorMessage errorMessage)
        {
            errorMessage = null;

            // Auto-login always starts with the handler for the configured identity provider.
            _handler = _loginHandlerFactory.CreateFromProvider(loginData);

            var done = false;
            while (!done)
            {
                // The loop continues while handlers accept auto-login. For example, the provider
                // handler returns OnBoardingOtp, so the OTP handler is created and tried next. A
                // None result or a refused auto-login leaves the current handler in _handler for
                // Process to start.
                if (_handler.AutoLogin(out var loginResult, _autoLogin, _isPlap))
                {
                    if (loginResult.LoginState == LoginState.LoggingIn)
                    {
                        return true;
                    }

                    if (loginResult.LoginState == LoginState.None)
                    {
                        return false;
                    }

                    var nextHandler = GetHandler(loginData, loginResult.LoginState);
                    try
                    {
                        _handler = nextHandler;
                        _previousLoginState = loginResult.LoginState;
                    }
                    catch (ErrorMessageException e)
                    {
                        errorMessage = e.ErrorMessage;

                        _handler = GetHandler(loginData, LoginState.Login);
                        done = true;
                    }
                }
                else
                {
                    done = true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only Login and OnBoardingOtp map to handlers; any other state returns null.
        /// </summary>
        private ILoginHandler GetHandler(LoginData loginData, LoginState newState)
        {
            switch (newState)
            {
                case LoginState.Login:
                    return _loginHandlerFactory.CreateFromProvider(loginData);
                case LoginState.OnBoardingOtp:
                    return _loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData);
            }

            return null;
        }
    }
}
