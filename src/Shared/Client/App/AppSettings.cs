/*
 * Holds the client's auto-start, auto-SAML and client-type flags next to a Setup that only the
 * constructor assigns. ToString condenses them into one line and reads DisplayName from Setup.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Profile;

namespace Shared.Client.App
{
    public class AppSettings
    {
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public ClientType ClientType { get; set; }
        public Setup Setup { get; }

        public AppSettings(Setup setup)
        {
            this.Setup = setup;
        }

        public override string ToString()
        {
            return $"AutoStart: {AutoStart}, DisplayName: {Setup.DisplayName}, ClientType: {ClientType}";
        }
    }
}
