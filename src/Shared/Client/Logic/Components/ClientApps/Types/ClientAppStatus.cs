/*
 * Status of a client app. Available is 0, so it is the default.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types
{
    public enum ClientAppStatus
    {
        Available,
        Remedy,
        Blocked
    }
}
