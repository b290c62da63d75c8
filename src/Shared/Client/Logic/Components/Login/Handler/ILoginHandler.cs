/*
 * Login handler and its states. StartAsync and ProcessAsync return a LoginHandlerResult task,
 * AutoLogin gives its result through an out parameter, and Finish takes the LoginState to end in.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// None is declared last, so Setup, not None, is 0 and the default.
    /// </summary>
    public enum LoginState
    {
        Setup,
        NeedsProcessing,
        Login,
        OnBoardingOtp,
        LoggingIn,
        None
    }

    public interface ILoginHandler
    {
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);
        Task<LoginHandlerResult> StartAsync();
        /// <summary>
        /// This overload starts with an error message and an optional logout error message, which
        /// defaults to null.
        /// </summary>
        Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null);
        Task<LoginHandlerResult> ProcessAsync();
        void Finish(LoginState state);
    }
}
