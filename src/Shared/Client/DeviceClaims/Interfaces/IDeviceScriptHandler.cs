/*
 * Works with device scripts. CheckScripts takes checksum contracts and returns one string map,
 * with a second out map for scripts already present. Saving and running take pending download
 * tasks rather than finished data, so these methods await the download themselves.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        Dictionary<string, string> CheckScripts(List<Logic.Components.Controller.Contracts.DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
        Task SaveScriptsAsync(Task<List<Logic.Components.Controller.Contracts.DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout);
    }
}
