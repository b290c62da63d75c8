/*
 * Converts a SpaConfig to a SpaConfigWithMode: the mode is udp-tcp when the key is non-empty,
 * otherwise none, and a null config gives mode none with null name and key.
 */
using Shared.Client.Spa;

namespace Shared.Client.Extensions
{
    public static class SpaConfigExtensions
    {
        public static SpaConfigWithMode ToSpaConfig(this SpaConfig spaConfig)
        {
            var hasKey = !string.IsNullOrEmpty(spaConfig?.Key);
            return new SpaConfigWithMode
            {
                Mode = hasKey ? SpaConfigWithMode.ModeUdpTcp : SpaConfigWithMode.ModeNone,
                Name = spaConfig?.Name,
                Key = spaConfig?.Key
            };
        }
    }
}
