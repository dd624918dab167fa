/*
 * Reports the tunnel connection state and its IPv4 and IPv6 addresses. Connected can be set only
 * within this assembly.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveTunServiceContract
  {
    [DataMember(Name = "connected")]
    public bool Connected { get; internal set; }

    [DataMember(Name = "tunIp4")]
    public string TunIp4 { get; set; }

    [DataMember(Name = "tunIp6")]
    public string TunIp6 { get; set; }
  }
}
