/*
 * Handles on-boarding by push approval. Setting the defaults starts a background call that passes
 * the fixed value push to the login API, and marks the action as waiting. When that call ends
 * uncancelled it sets HasResult and calls RequireProcessing; the next HandleInput then waits on
 * the task and either finishes with LoggingIn or unwraps its exception to show an error or return
 * to login. Cancel and CleanUp set the task's Canceled flag, which is passed by ref to the login
 * call.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
	public class OnBoardingOtpPushLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
	{
		private PushOtpTask _pushTask;

		public OnBoardingOtpPushLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
			LoginData loginData) : base(actionCenter, controllerLoginApi, loginData)
		{
		}
	    
		protected override bool CanAutoLogin(bool allowAutoLogin)
		{
			return false;
		}

		protected override void RemoveErrorMessages(OnBoardingOtpAction action)
		{
		}

		protected override void CleanUp()
		{
			if (_pushTask != null)
			{
				_pushTask.Canceled = true;
			}
			_pushTask = null;
		}

		protected override void HandleCancel(OnBoardingOtpAction action)
		{
			Log.Info("Cancelling on-boarding with Push.");
			if (_pushTask != null)
			{
				_pushTask.Canceled = true;
				_pushTask = null;
				action.WaitingPush = false;
				RequestNewInput(action);
			}
			Finish(LoginState.Login);
		}

		protected override void DefaultActionData(OnBoardingOtpAction action)
		{
			// The RADIUS placeholder is removed rather than filled; with no configured message the
			// default push text is used.
			action.Message = LoginData.OnBoardingOtpMessage?.Replace("%RADIUS_MESSAGE%", string.Empty) ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
			action.Push = true;
			action.WaitingPush = true;

			// StartAsync calls DefaultActionData, so the push wait begins as soon as the action is
			// first shown.
			StartOtpTask();
		}

		private void StartOtpTask()
		{
			var pushTask = new PushOtpTask();
			// Exceptions from the login call are not caught here; they stay in the task and reach
			// HandleInput through Wait as an AggregateException.
			pushTask.Task = Task.Run(() =>
			{
				try
				{
					LoginApi.LoginWithOnBoardingOtp(LoginData, "push", ref pushTask.Canceled);
				}
				finally
				{
					if (!pushTask.Canceled)
					{
						pushTask.HasResult = true;
						RequireProcessing();
					}
				}
			});
			_pushTask = pushTask;
		}
	    
		protected override void HandleInput(OnBoardingOtpAction action)
		{
			// No task, as after a handled result: start a new push wait and show the action as
			// waiting.
			if (_pushTask == null)
			{
				StartOtpTask();
				action.WaitingPush = true;
				RequestNewInput(action);
			}
			else if (_pushTask != null && !_pushTask.HasResult)
			{
			    // Still waiting for approval: only re-show the action.
			    RequestNewInput(action);
			}
			else
			{
				action.WaitingPush = false;
				try
				{
					// The task has ended by now, so Wait returns at once or throws its exception
					// wrapped in an AggregateException.
					_pushTask.Task.Wait();
                    try
                    {
					Finish(LoginState.LoggingIn);
                    }
                    catch (ErrorMessageException login)
                    {
                        GoBackToLogin(login.ErrorMessage);
                    }
				}
				catch (AggregateException aggregateException)
				{
					// Handle rethrows every exception for which the lambda returns false, so
					// errors other than these two propagate out of HandleInput.
					aggregateException.Handle(ex =>
					{
						if (ex is ErrorMessageException errorMessageException)
						{
							action.ErrorMessage = errorMessageException.ErrorMessage;
							action.ExtraErrorMessage = errorMessageException.ExtraErrorMessage;
							RequestNewInput(action);
							return true;
						}

						if (ex is HttpPreconditionFailedException)
						{
							GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
							return true;
						}
						return false;
					});
				}
				// Cleared after every handled outcome, so the next HandleInput starts a new push
				// wait.
				_pushTask = null;
			}
		}

		private void GoBackToLogin(ErrorMessage error)
		{
			Finish(new LoginHandlerResult(LoginState.Login, error));
		}
	}
}
