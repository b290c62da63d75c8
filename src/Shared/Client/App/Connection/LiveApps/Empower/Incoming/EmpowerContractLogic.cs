/*
 * Pairs a contract object, fixed at construction, with the logic that handles it. Callers invoke
 * the public two-argument Process, which hands the stored contract to the subclass's abstract
 * overload and returns that overload's result unchanged.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming
{
	public abstract class EmpowerContractLogic<TContract>
	{
		private readonly TContract _contract;

		protected abstract EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter);

		protected EmpowerContractLogic(TContract contract)
		{
			_contract = contract;
		}

		public EmpowerJsonRpcResult Process(IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
		{
			return Process(_contract, viewAction, empowerActionCenter);
		}
	}
}
