/*
 * Drives one login step through a reused user action: a subclass fills in defaults, the base shows
 * the action through the action center, and user input or cancel events are routed to the
 * subclass's HandleInput and HandleCancel. Progress is reported through one TaskCompletionSource
 * at a time. RequireProcessing completes it with NeedsProcessing, after which the caller is
 * expected to call ProcessAsync, which swaps in a fresh source and runs HandleInput again. Finish
 * unhooks the events, runs CleanUp, removes the request and completes the source with the final
 * state. AutoLogin runs HandleInput synchronously and succeeds only if that call completed the
 * task before returning.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
	/// <summary>
	/// T is created once per handler with its parameterless constructor and reused for every
	/// display, input and cancel round, so values written to it carry over between rounds.
	/// </summary>
	public abstract class LoginHandler<T> : ILoginHandler where T : ILoginAction, new()
	{
		private readonly T _consumerLoginAction;
		protected readonly IActionCenterProvider ActionCenter;
		/// <summary>
		/// Replaced by ProcessAsync for each processing round; TrySetResult means only the first
		/// completion of each source takes effect.
		/// </summary>
		private TaskCompletionSource<LoginHandlerResult> _taskSource;
		/// <summary>
		/// Set only while AutoLogin runs HandleInput; in that window RequestNewInput drops every
		/// call not marked authenticating.
		/// </summary>
		private bool _autoStartOngoing;

		protected abstract bool CanAutoLogin(bool allowAutoLogin);

		protected abstract void HandleInput(T action);

		protected abstract void HandleCancel(T action);

		protected abstract void DefaultActionData(T action);

		protected abstract void RemoveErrorMessages(T action);

		protected LoginHandler(IActionCenterProvider actionCenter)
		{
			_consumerLoginAction = new T();
			ActionCenter = actionCenter;
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
		}

		public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
		{
			loginResult = null;
			if (!CanAutoLogin(allowAutoLogin))
			{
				Log.Debug("Autologin not possible");
				return false;
			}

			_autoStartOngoing = true;
			DefaultActionData(_consumerLoginAction);
			if (displayAction)
			{
				RequestNewInput(_consumerLoginAction, true);
			}
			HandleInput(_consumerLoginAction);
			_autoStartOngoing = false;

			// Clears error messages that the silent attempt left on the reused action.
			if (!displayAction)
			{
				RemoveErrorMessagesInternal(_consumerLoginAction);
			}

			// HandleInput completes the task synchronously through Finish or RequireProcessing; if
			// it only started background work, the task is still pending and autologin reports
			// failure.
			if (!_taskSource.Task.IsCompleted)
			{
				Log.Debug("Task could not complete on autologin");
				return false;
			}

			loginResult = _taskSource.Task.Result;
			Log.Debug($"Task completed on autologin with next state '{loginResult}'");
			return true;
		}

		public virtual void CheckPrerequisites()
		{
		}

		public Task<LoginHandlerResult> StartAsync()
		{
			DefaultActionData(_consumerLoginAction);
			// Subscriptions are added on each StartAsync call and removed only in Finish.
			_consumerLoginAction.OnUserInput += HandleInputLoginLoginAction;
			_consumerLoginAction.OnCancel += HandleCancelLoginLoginAction;
			RequestNewInput(_consumerLoginAction);
			// Cleared after the action is shown, so a logout message passed to the other overload
			// is displayed once and not carried into later displays.
			_consumerLoginAction.LogoutErrorMessage = null;
			return _taskSource.Task;
		}

		public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage = null)
		{
			Log.Info("User input required for '" + GetType().Name + "'.");
			_consumerLoginAction.ErrorMessage = errorMessage;
			_consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
			return StartAsync();
		}

		public Task<LoginHandlerResult> ProcessAsync()
		{
			RemoveErrorMessagesInternal(_consumerLoginAction);
			// A new source is needed because the previous one already completed with
			// NeedsProcessing; the returned task reflects only this round.
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
			HandleInput(_consumerLoginAction);
			return _taskSource.Task;
		}

		/// <summary>
		/// Setup and login navigation flags end the handler directly; any other input re-shows the
		/// action as authenticating and asks the caller to run ProcessAsync.
		/// </summary>
		private void HandleInputLoginLoginAction()
		{
			if (_consumerLoginAction.GoToSetup)
			{
				Finish(LoginState.Setup);
				return;
			}

			if (_consumerLoginAction.GoToLogin)
			{
				Finish(LoginState.Login);
				return;
			}

			Log.Debug("Process new action data");
			RequestNewInput(_consumerLoginAction, true);
			RequireProcessing();
		}

		protected void RequireProcessing()
		{
			_taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
		}

		private void HandleCancelLoginLoginAction()
		{
			Log.Debug("Process cancel for action");
			RequestNewInput(_consumerLoginAction, true);
			HandleCancel(_consumerLoginAction);
		}

		public void Finish(LoginState state)
		{
			Finish(new LoginHandlerResult(state));
		}

		protected void Finish(LoginHandlerResult result)
		{
			Log.Debug($"Finish handler with new state '{result.LoginState}'");
			_consumerLoginAction.OnUserInput -= HandleInputLoginLoginAction;
			_consumerLoginAction.OnCancel -= HandleCancelLoginLoginAction;
			CleanUp();
			ActionCenter.RemoveRequest(_consumerLoginAction, true);
			_taskSource.TrySetResult(result);
		}

		protected virtual void CleanUp()
		{
		}

		protected void RequestNewInput(T action, bool authenticating = false)
		{
			// Example: during AutoLogin, a subclass call RequestNewInput(action) made to show an
			// error is skipped, while AutoLogin's own call with authenticating true still reaches
			// the action center.
			if (_autoStartOngoing && !authenticating)
			{
				Log.Debug("No action data requested because autostart is ongoing");
				return;
			}

			Log.Debug("Request new data for action '" + action.PrintClassName() + "'");
			action.Authenticating = authenticating;
			ActionCenter.RequestNewInput(action);
		}

		private void RemoveErrorMessagesInternal(T action)
		{
			action.ErrorMessage = null;
			RemoveErrorMessages(action);
		}
	}

	/// <summary>
	/// Immutable outcome of a handler; ErrorMessage holds the reason when a handler returns to the
	/// login state.
	/// </summary>
	public class LoginHandlerResult
	{
		public LoginState LoginState { get; }
		public ErrorMessage ErrorMessage { get; }

		public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
		{
			LoginState = loginState;
			ErrorMessage = errorMessage;
		}
	}
}
