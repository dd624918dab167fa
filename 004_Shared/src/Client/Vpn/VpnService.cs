using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Vpn
{
    /// <summary>
    /// One site as the UI shows it: its name, whether it is connected and through which gateway.
    /// </summary>
    public class VpnService
    {
        public VpnService(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool Connected { get; set; }
        public string ConnectedGateway { get; set; }

        /// <summary>
        /// True when both lists hold the same services with the same values in the same order.
        /// </summary>
        public static bool AreServicesEqual(List<VpnService> services, List<VpnService> otherServices)
        {
            if (services == null || otherServices == null)
            {
                return services == otherServices;
            }

            return services.Count == otherServices.Count &&
                   services.Zip(otherServices, (service, other) => service.Name == other.Name && service.Connected == other.Connected &&
                                                                   service.ConnectedGateway == other.ConnectedGateway).All(equal => equal);
        }
    }
}
