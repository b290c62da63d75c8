/*
 * One app remedy: its type string, resolved later through RemedyType, whether it is active, and
 * its parameters.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types {
    public struct ClientAppRemedy {
        public string Type { get; }
        public bool Active { get; }
        public ClientAppRemedyParams Params { get; }

        public ClientAppRemedy(string type, bool active, ClientAppRemedyParams appRemedyParams) {
            Type = type;
            Active = active;
            Params = appRemedyParams;
        }
    }
}
