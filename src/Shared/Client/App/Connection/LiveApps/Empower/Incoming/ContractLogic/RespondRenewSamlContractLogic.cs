/*
 * Handles a SAML renew response with the default user action logic, which submits the action found
 * by id unchanged.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondRenewSamlContractLogic : EmpowerDefaultUserActionContractLogic {
        public RespondRenewSamlContractLogic(RespondGenericContract contract) : base(contract) {
        }
    }
}
