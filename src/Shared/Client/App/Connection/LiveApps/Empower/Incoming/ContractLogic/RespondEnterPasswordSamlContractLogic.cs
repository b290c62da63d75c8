/*
 * Handles the SAML password-entry response with the default user action logic: look up by id,
 * clear errors, submit.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondEnterPasswordSamlContractLogic : EmpowerDefaultUserActionContractLogic {
        public RespondEnterPasswordSamlContractLogic(RespondGenericContract contract) : base(contract) {
        }
    }
}
