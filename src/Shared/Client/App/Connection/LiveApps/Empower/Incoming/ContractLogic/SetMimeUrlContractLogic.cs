/*
 * Creates a profile from the contract's URL and, if the current view action is a login action,
 * submits it with links. It then waits for the profile action's result. An ErrorMessageException
 * becomes an error carrying its message; any other exception is logged and reported as a general
 * error.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
    {
        public SetMimeUrlContractLogic(UrlContract contract) : base(contract) { }

        protected override EmpowerJsonRpcResult Process(UrlContract contract, IViewAction viewAction,
            EmpowerActionCenter empowerActionCenter)
        {
            try
            {
                // The profile action is started before the login submit, and its result is read
                // only afterwards through GetResult.
                var action = empowerActionCenter.SetupLogic.CreateProfile(contract.Url, null);
                if (viewAction is ILoginAction loginAction)
                {
                    loginAction.SubmitWithLinks(true, false);
                }
                action.GetResult();
            }
            catch (ErrorMessageException e)
            {
                // The exception text is returned to the caller as it is; other exceptions only
                // reach the log.
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
            }
            catch (Exception e)
            {
                Debug.Log.Warn($"Unexpected error during setMimeUrl: {e.Message}");
                return EmpowerJsonRpcReturnCodes.GeneralError;
            }
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
