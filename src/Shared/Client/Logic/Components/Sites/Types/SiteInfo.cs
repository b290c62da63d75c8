/*
 * Pairs a fixed site id with a gateway name that can be set later.
 */
namespace Shared.Client.Logic.Components.Sites.Types
{
    public class SiteInfo
    {
        public string SiteId { get; }

        public string GatewayName { get; set; }

        public SiteInfo(string siteId)
        {
            SiteId = siteId;
        }
    }
}
