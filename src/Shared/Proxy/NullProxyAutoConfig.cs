/*
 * A do-nothing proxy settings source: anything written is discarded, and every read returns a
 * fresh configuration with all defaults.
 */
namespace Shared.Proxy
{
    internal class NullProxyAutoConfig : IProxyAutoConfig
    {
        public void SetOsProxyConfig(OsProxyConfig config)
        {
        }

        public OsProxyConfig GetOsProxyConfig()
        {
            return new OsProxyConfig();
        }
    }
}
