/*
 * Declares callbacks for site status changes and for control-channel messages or errors keyed by
 * site ID, and an interface that reads and writes the OS proxy configuration.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy
{
    public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
    public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, object message);
    public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);

    /// <summary>
    /// The operating system's proxy settings.
    /// </summary>
    public interface IProxyAutoConfig
    {
        OsProxyConfig GetOsProxyConfig();
        void SetOsProxyConfig(OsProxyConfig config);
    }
}
