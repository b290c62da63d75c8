/*
 * Interface pairing a read-only ShouldIBeRunning flag with a write-only Pause setter.
 */
namespace Shared.Client.App.Interfaces
{
    public interface IPlatformTools
    {
        bool ShouldIBeRunning { get; }

        bool Pause { set; }
    }
}
