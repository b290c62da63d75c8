/*
 * Client variants. Full is 0, so it is the default of an unset ClientType.
 */
namespace Shared.Client.DeviceClaims
{
    public enum ClientType
    {
        Full = 0,
        Lite,
        Headless,
        Sso,
        Connector,
        Web
    }
}
