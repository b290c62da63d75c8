/*
 * Version update contract. TriggerVersionUpdate takes a URL, StartUpdating returns a bool with an
 * out ErrorMessage, and UpdateStateChanged passes an UpdateClientResult.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// The download delegates pass a file path on completion and an exception on error.
    /// </summary>
    public delegate void FileDownloadCompleted(string filePath);

    public delegate void FileDownloadErrored(System.Exception exception);

    public delegate void UpdateStateChangedDelegate(UpdateClientResult updateResult);

    public interface IVersionUpdateLogic
    {
        bool TriggerVersionUpdate(string url);

        bool HasPendingVersionUpdate();

        bool StartUpdating(out ErrorMessage errorMessage);

        event UpdateStateChangedDelegate UpdateStateChanged;
    }
}
