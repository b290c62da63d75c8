/*
 * Runs a FIDO2 on-boarding step: the first HandleInput shows the action and starts background work
 * that registers or authenticates with the security key using the on-boarding challenge, then
 * sends the key's result to the login API. The background loop drives the PIN prompt by changing
 * FIDO2PinRequired, Processing and ErrorMessage on the shared action and re-requesting input, and
 * records a go-back error in _backToLoginError when it stops. When the work ends uncancelled it
 * sets HasResult and calls RequireProcessing, so the next HandleInput, via ProcessAsync, finishes
 * with LoggingIn or returns to login with that error. Cancel and CleanUp set the task's Canceled
 * flag, which the loop checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
	public class OnBoardingOtpFIDO2LoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
	{
		/// <summary>
		/// Written by the background work and read by HandleInput once HasResult is set; null there
		/// means success.
		/// </summary>
		private ErrorMessage _backToLoginError;
		private readonly IFIDO2Communication _fido2Communication;

		/// <summary>
		/// Null when no key operation is running; reset after a result is consumed, so the next
		/// HandleInput starts a fresh attempt.
		/// </summary>
		private FIDO2OtpTask _fido2Task;

		public OnBoardingOtpFIDO2LoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
			IFIDO2Communication fido2Communication, LoginData loginData) :
			base(actionCenter, controllerLoginApi, loginData)
		{
			_fido2Communication = fido2Communication;
		}
	    
		protected override bool CanAutoLogin(bool allowAutoLogin)
		{
			// AutoLogin always reports failure for this handler, so it runs only through
			// StartAsync.
			return false;
		}

		protected override void RemoveErrorMessages(OnBoardingOtpAction action)
		{
		}

		protected override void CleanUp()
		{
			if (_fido2Task != null)
			{
				_fido2Task.Canceled = true;
			}
			_fido2Task = null;
		}

		protected override void HandleCancel(OnBoardingOtpAction action)
		{
			Log.Info("Cancelling on-boarding with FIDO2.");
			if (_fido2Task != null)
			{
				_fido2Task.Canceled = true;
				_fido2Task = null;
				action.WaitingPush = false;
			}
			Finish(LoginState.Login);
		}

		protected override void DefaultActionData(OnBoardingOtpAction action)
		{
			action.Message = LoginData.OnBoardingOtpMessage ?? DisplayMessages.DefaultOnBoardingOtpPushMessage;
			action.FIDO2 = true;
		}

		private void StartOtpTask(OnBoardingOtpAction action)
		{
			var fido2Task = new FIDO2OtpTask();
			_backToLoginError = null;
			fido2Task.Task = Task.Run(async () =>
			{
				try
				{
					string fido2Result = null;
					// The seed must be a FIDO2Otp; any other type makes this cast throw.
					var challenge = (FIDO2Otp)LoginData.OnBoardingOtpSeed;
					// Remembers the previous error code so that a repeated identical error only
					// waits 500 ms instead of re-showing the action.
					var lastErrorCode = FIDO2ErrorCode.NO_ERROR;
					do
					{
						// PIN prompt shown but no PIN entered yet: the key is called with the bare
						// challenge; if it reports operation denied the prompt is withdrawn and
						// the action re-shown, otherwise the loop polls every 500 ms.
						if (action.FIDO2PinRequired && action.Fido2Pin == null)
						{
							var result = await AuthenticateOrRegisterAsync(challenge.IsRegistrationFlow, challenge.Challenge);
							if (result.ErrorCode.error_code == FIDO2ErrorCode.FIDO_ERR_OPERATION_DENIED)
							{
								lastErrorCode = result.ErrorCode.error_code;
								action.FIDO2PinRequired = false;
								action.Processing = false;
								RequestNewInput(action);
								continue;
							}
							Thread.Sleep(500);
							continue;
						}

						var challengeData = challenge.Challenge;
						if (action.Fido2Pin != null)
						{
							// The PIN is added to the challenge JSON under the pin key, so the
							// challenge must parse as a JSON object.
							JObject jsonChallenge = JObject.Parse(challenge.Challenge);
							jsonChallenge["pin"] = action.Fido2Pin;
							challengeData = jsonChallenge.ToString();
						}

						FIDO2Error fido2Error;
						var cts = new CancellationTokenSource();
						try
						{
							// With a non-empty PIN, a 500 ms timer hides the PIN prompt and
							// re-shows the action unless the key call returns first and cancels
							// it; a call taking 2 s switches the dialog after 0.5 s.
							if (!string.IsNullOrEmpty(action.Fido2Pin))
							{
								Task timer = Task.Delay(500, cts.Token);
								timer.ContinueWith(task =>
								{
									action.FIDO2PinRequired = false;
									action.Processing = false;
									RequestNewInput(action);
								}, cts.Token, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
							}

							var result = await AuthenticateOrRegisterAsync(challenge.IsRegistrationFlow, challengeData);
							cts.Cancel();
							fido2Result = result.Result;
							fido2Error = result.ErrorCode;
						}
						finally
						{
							cts.Dispose();
							cts = null;
						}

						// Cancelled during the key call: exits without logging in, and the finally
						// block skips reporting because the flag is set.
						if (fido2Task.Canceled)
						{
							return;
						}

						// An empty result or any error code is classified below; a result with no
						// error leaves the loop.
						if (string.IsNullOrEmpty(fido2Result) || fido2Error.error_code != FIDO2ErrorCode.NO_ERROR)
						{
							// Wrong or blocked PIN: the PIN is cleared and requested again with
							// the matching message.
							if (fido2Error.IsPinInvalid())
							{
								lastErrorCode = fido2Error.error_code;
								action.Fido2Pin = null;
								action.FIDO2PinRequired = true;
								action.Processing = false;
								if (fido2Error.error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_BLOCKED)
								{
									action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2PinBlocked);
								}
								else
								{
									action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2InvalidPinError);
								}
								RequestNewInput(action);
							}
							else if (lastErrorCode == fido2Error.error_code)
							{
								// Same error as the previous round: wait and retry without
								// updating the dialog.
								Thread.Sleep(500);
							}
							else
							{
								lastErrorCode = fido2Error.error_code;
								Log.Info($"FIDO2 Result: {fido2Error.error_code}");
								// Retryable errors re-show the action without a message, a wrong
								// key shows an error, a PIN need opens the PIN prompt, and user
								// cancel or any other error ends the loop with a go-back error.
								if (fido2Error.ShouldRetry())
								{
									action.ErrorMessage = null;
									RequestNewInput(action);
								}
								else if (fido2Error.IsInvalidKey())
								{
									action.ErrorMessage = new ErrorMessage(DisplayMessages.FIDO2IncorrectKeyError);
									RequestNewInput(action);
								}
								else if (fido2Error.error_code == FIDO2ErrorCode.USER_CANCELLED)
								{
									_backToLoginError = new ErrorMessage(DisplayMessages.FIDO2UserCancelled);
									break;
								}
								else if (fido2Error.IsPinRequired())
								{
									action.FIDO2PinRequired = true;
									action.Processing = false;
									action.ErrorMessage = null;
									RequestNewInput(action);
								}
								else
								{
									_backToLoginError = new ErrorMessage(DisplayMessages.FIDO2InternalError);
									break;
								}
							}
						}
						else
						{
							break;
						}
					} while (!fido2Task.Canceled);

					// Only a key result is sent; the Canceled field is passed by ref, so the login
					// call can read a cancel made after this point.
					if (fido2Result != null)
					{
						LoginApi.LoginWithOnBoardingOtp(LoginData, fido2Result, ref fido2Task.Canceled);
					}
					fido2Result = null;
					challenge = null;
				}
				catch (ErrorMessageException e)
				{
					_backToLoginError = new ErrorMessage(e.Message);
				}
				catch (HttpPreconditionFailedException)
				{
					_backToLoginError = new ErrorMessage(DisplayMessages.OnBoardingFailedError);
				}
				finally
				{
					// A cancelled task never reports; otherwise, on success or failure alike,
					// HasResult is set before RequireProcessing so the HandleInput that follows
					// sees the result.
					if (!fido2Task.Canceled)
					{
						fido2Task.HasResult = true;
						RequireProcessing();
					}
				}
			});
			// The background code uses the local fido2Task, so clearing this field later does not
			// detach it from its Canceled flag.
			_fido2Task = fido2Task;
		}

		private async Task<FIDO2Result> AuthenticateOrRegisterAsync(bool isRegister, string fidoChallenge)
		{
			if (isRegister)
			{
				return await _fido2Communication.RegisterAsync(fidoChallenge);
			}
			else
			{
			return await _fido2Communication.AuthenticateAsync(fidoChallenge);
			}
		}

		private void GoBackToLogin(ErrorMessage error)
		{
			Finish(new LoginHandlerResult(LoginState.Login, error));
		}

		protected override void HandleInput(OnBoardingOtpAction action)
		{
			// First round: show the action and start the key operation; the returned task stays
			// pending until the background work calls RequireProcessing.
			if (_fido2Task == null)
			{
				RequestNewInput(action);
				StartOtpTask(action);
			}
			else if (_fido2Task.HasResult)
			{
				// Background work finished: go back to login with its error, or finish as logging
				// in.
				if (_backToLoginError != null)
				{
					GoBackToLogin(_backToLoginError);
				}
				else
				{
					try
					{
						Finish(LoginState.LoggingIn);
					}
					catch (ErrorMessageException e)
					{
						GoBackToLogin(e.ErrorMessage);
					}
				}
				// Reset so a later HandleInput starts a new key attempt.
				_backToLoginError = null;
				_fido2Task = null;
			}
			else
			{
				// Still running: the pending task completes when the background work reports.
				return;
			}
		}
	}
}
