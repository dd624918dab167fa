using System;
using System.Runtime.Serialization;

namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Identifies this device to the controller. The id stays the same across restarts, so the
    /// on-boarding cookies stored under it stay valid.
    /// </summary>
    [DataContract]
    public class DeviceInfo
    {
        public DeviceInfo(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("A device id is required.", nameof(deviceId));
            }

            DeviceId = deviceId;
        }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; private set; }
    }
}
