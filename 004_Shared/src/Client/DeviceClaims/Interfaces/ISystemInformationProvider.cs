/*
 * Supplies device and OS details, MAC addresses, admin and firewall status, client version,
 * locale, idle time and custom entries as a ComparableDictionary.
 */
using Shared.Base.Types;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }
        ComparableList MacAddresses { get; }
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        bool IsFirewallEnabled();
        ComparableDictionary GetCustomSystemInformation();
        int SystemIdleTime { get; }
    }
}
