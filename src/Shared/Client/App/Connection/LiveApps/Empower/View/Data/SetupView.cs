/*
 * Wraps the setup contract, built from the action center on each call, in a SetupDataContract.
 * Unlike the connected and login views, it needs no model or action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data {
    public class SetupView {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public SetupView(EmpowerActionCenter empowerActionCenter) {
            _empowerActionCenter = empowerActionCenter;
        }

        public SetupDataContract GetContract() {
            return new SetupDataContract {
                Setup = EmpowerOutgoingContractLogic.CreateSetupContract(_empowerActionCenter)
            };
        }
    }
}
