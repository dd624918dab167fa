/*
 * Device script contract. CheckScripts takes checksums and also returns the scripts already
 * present through an out parameter. SaveScripts and RunDeviceScript take download tasks; the
 * latter adds arguments and a timeout.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
        Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout);
    }
}
