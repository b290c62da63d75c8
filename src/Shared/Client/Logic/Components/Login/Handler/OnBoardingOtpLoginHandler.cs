/*
 * Handles an on-boarding OTP typed by the user. Defaults show a message with RADIUS placeholders
 * filled from the seed and let the seed fill further action data. Each HandleInput sends the OTP
 * synchronously to the login API: success finishes with LoggingIn, a rejected code re-shows the
 * action with the exception's messages, a failed precondition returns to login, and a RADIUS
 * reinitialize request fetches a new seed and asks again.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
	public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
	{
		/// <summary>
		/// Never set in this class; passed by ref to the login call as its cancel flag.
		/// </summary>
		private bool _cancelled;

		public OnBoardingOtpLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
			LoginData loginData) : base(actionCenter, controllerLoginApi, loginData)
		{
		}
	    
		protected override bool CanAutoLogin(bool allowAutoLogin)
		{
			return false;
		}

		protected override void RemoveErrorMessages(OnBoardingOtpAction action)
		{
			action.ExtraErrorMessage = null;
		}

		protected override void HandleCancel(OnBoardingOtpAction action)
		{
			Finish(LoginState.Login);
		}

		protected override void DefaultActionData(OnBoardingOtpAction action)
		{
			string message = DisplayMessages.DefaultOnBoardingOtpMessage;
			if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
			{
				message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage, LoginData.OnBoardingOtpSeed);
			}
			action.Message = message;
			LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
		}
	    
		protected override void HandleInput(OnBoardingOtpAction action)
		{
			if (action.Otp == null)
			{
				// No input is sent as an empty string rather than null.
				action.Otp = "";
			}

			try
			{
				LoginApi.LoginWithOnBoardingOtp(LoginData, action.Otp, ref _cancelled);
				// An ErrorMessageException from Finish returns to login with its message instead
				// of reaching the outer handler that re-prompts.
				try
				{
					Finish(LoginState.LoggingIn);
				}
				catch (ErrorMessageException login)
				{
					GoBackToLogin(login.ErrorMessage);
				}
			}
			catch (ErrorMessageException e)
			{
				action.ErrorMessage = e.ErrorMessage;
				action.ExtraErrorMessage = e.ExtraErrorMessage;
				RequestNewInput(action);
			}
			catch (HttpPreconditionFailedException)
			{
				GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
			}
			catch (RadiusReinitializeException e)
			{
				action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
				action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
				try
				{
					// If fetching a new seed fails, the old seed stays in place and the action is
					// still re-shown.
					LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
				}
				catch (ErrorMessageException)
				{
				}
				RequestNewInput(action);
			}
		}

		private void GoBackToLogin(ErrorMessage error)
		{
			Finish(new LoginHandlerResult(LoginState.Login, error));
		}
	}
}
