/*
 * Read-only snapshot of one app: its IDs, site, display name, status, launch data and remedies.
 * BlockedDescription joins the messages of all display-message remedies, active or not, with
 * newlines; two messages "A" and "B" give "A\nB", no such remedy gives "", and null Remedies gives
 * null. IsBlocked reports true for Blocked status, or for Remedy status with at least one active
 * display-message remedy; any other status is never blocked.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types {
    using System.Collections.Generic;
    using System.Linq;
    using Client.Logic.Components.ClientApps.Remedies;

    public readonly struct ClientApp {
        public string Id { get; }
        public string EntitlementName { get; }
        public string SiteName { get; }
        public string SiteShortName { get; }
        public string DisplayName { get; }
        public string BlockedDescription => Remedies == null ? null : string.Join("\n", Remedies.Where(remedy => RemedyType.GetRemedyType(remedy).IsDisplayMessage()).Select(displayMessage => displayMessage.Params.Message).ToList());
        public ClientAppStatus Status { get; }
        public ClientAppData Data { get; }
        public List<ClientAppRemedy> Remedies { get; }

        public ClientApp(string id, string entitlementName, string siteName, string siteShortName, string displayName, ClientAppStatus status, ClientAppData data, List<ClientAppRemedy> remedies) {
            Id = id;
            EntitlementName = entitlementName;
            SiteName = siteName;
            SiteShortName = siteShortName;
            DisplayName = displayName;
            Status = status;
            Data = data;
            Remedies = remedies;
        }

        public override string ToString() {
            return $"'{Id}' - {System.Enum.GetName(typeof(ClientAppStatus), Status)}";
        }

        public bool IsBlocked() {
            if (Status == ClientAppStatus.Blocked) {
                return true;
            }

            if (Status == ClientAppStatus.Remedy && Remedies.Any(remedy => RemedyType.GetRemedyType(remedy).IsDisplayMessage() && remedy.Active)) {
                return true;
            }

            return false;
        }
    }
}
