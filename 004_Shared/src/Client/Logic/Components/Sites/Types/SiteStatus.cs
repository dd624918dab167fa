using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// One site's entry in the tunnel service's status report. SiteState is read from Status
    /// ("not-initialized", "disconnected", "connected" or "up"); a missing or unknown value counts
    /// as NotInitialized.
    /// </summary>
    [DataContract]
    public class SiteStatus
    {
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// The id of the gateway the tunnel runs to.
        /// </summary>
        [DataMember(Name = "gateway")]
        public string GatewayName { get; set; }

        [DataMember(Name = "protocol-version")]
        public int ProtocolVersion { get; set; }

        /// <summary>
        /// A TunDriverError number; 0 when there is no error.
        /// </summary>
        [DataMember(Name = "error-code")]
        public int ErrorCode { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        public SiteState SiteState =>
            Enum.TryParse(Status?.Replace("-", ""), true, out SiteState state) && Enum.IsDefined(typeof(SiteState), state)
                ? state
                : SiteState.NotInitialized;

        public override string ToString()
        {
            return $"Status: {Status}, Gateway: {GatewayName}, ErrorCode: {ErrorCode}, Error: {Error}";
        }
    }
}
