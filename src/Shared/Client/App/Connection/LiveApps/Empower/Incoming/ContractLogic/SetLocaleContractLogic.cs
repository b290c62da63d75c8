/*
 * Handles a set-locale request by passing the contract's locale to the action center's
 * RespondToSetLocale. It returns general success once that call returns, and it ignores the view
 * action argument.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
    {
        public SetLocaleContractLogic(SetLocaleContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            empowerActionCenter.RespondToSetLocale(contract.Locale);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
