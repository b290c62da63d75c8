/*
 * Declares a handler that reloads the service configuration when asked.
 */
namespace Shared.Service.Interfaces
{
    public interface IServiceConfigHandler
    {
        void Reload();
    }
}
