/*
 * Handles an incoming login contract by copying its data onto the current view's login action and
 * submitting that action. Subclasses supply only SetLoginActionData, which maps contract fields
 * onto their action type.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
	public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract>
		where TContract : LoginContract
		where TLoginActionType : ILoginAction
	{
		protected abstract void SetLoginActionData(TLoginActionType action, TContract contract);

		protected EmpowerLoginActionContractLogic(TContract contract) : base(contract)
		{}

		protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
		{
			TLoginActionType loginAction;
			// Only a view action of the expected login type can take this contract; any other view
			// returns LoginStateInvalid and submits nothing.
			if (viewAction is TLoginActionType matchingAction)
			{
				loginAction = matchingAction;
			}
			else
			{
				Debug.Log.Warn($"Invalid state - unable to login with on view '{viewAction}'");
				return EmpowerJsonRpcReturnCodes.LoginStateInvalid;
			}

			// Old error messages are cleared before Submit, so errors from an earlier attempt are
			// not shown again.
			SetLoginActionData(loginAction, contract);
			loginAction.RemoveErrorMessages();
			loginAction.Submit();
			return EmpowerJsonRpcReturnCodes.GeneralSuccess;
		}
	}
}
