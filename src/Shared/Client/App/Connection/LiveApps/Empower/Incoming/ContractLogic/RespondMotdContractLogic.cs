/*
 * Responds to the Motd prompt with no overrides; EmpowerDefaultUserActionContractLogic handles the
 * RespondGenericContract entirely.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondMotdContractLogic : EmpowerDefaultUserActionContractLogic {
        public RespondMotdContractLogic(RespondGenericContract contract) : base(contract) {
        }
    }
}
