/*
 * Update state passed to listeners. The first constructor always means Complete and carries the
 * action that starts installation. The second sets only the state, leaving the action and link
 * null and IsRedHatSeven false.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types {
    public class UpdateClientResult {
        public UpdateClientResult(StartUpdatingDelegate startUpdating, string updateLink, bool isRedHatSeven) {
            State = UpdateClientState.Complete;
            this.StartUpdateAction = startUpdating;
            UpdateLink = updateLink;
            IsRedHatSeven = isRedHatSeven;
        }

        public UpdateClientResult(UpdateClientState state) {
            this.State = state;
        }

        public UpdateClientState State { get; }
        public StartUpdatingDelegate StartUpdateAction { get; }
        public string UpdateLink { get; }
        public bool IsRedHatSeven { get; }
    }
}
