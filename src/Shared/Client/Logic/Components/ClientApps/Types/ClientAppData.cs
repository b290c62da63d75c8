/*
 * Launch data of an app: description, URI (scheme-checked by the parser before construction) and
 * an integer color from the contract's color code.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types {
    public struct ClientAppData {
        public string Description { get; }
        public string Uri { get; }
        public int Color { get; }

        public ClientAppData(string description, string uri, int color) {
            Description = description;
            Uri = uri;
            Color = color;
        }
    }
}
