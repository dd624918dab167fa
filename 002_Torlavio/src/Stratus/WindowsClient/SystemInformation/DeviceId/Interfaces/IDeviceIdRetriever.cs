/*
 * Contract for looking up a device identifier, which returns an empty Option when none is
 * available.
 */
using Optional;

namespace Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces
{
    public interface IDeviceIdRetriever
    {
        Option<string> RetrieveDeviceId();
    }
}
