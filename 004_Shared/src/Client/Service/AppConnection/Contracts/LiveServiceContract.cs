/*
 * Describes one service by name, connection state and gateway. ToString prints, for example,
 * "Name: s, Connected: True, Gateway: g".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveServiceContract
  {
    [DataMember(Name = "name")]
    public string Name;

    [DataMember(Name = "connected")]
    public bool Connected;

    [DataMember(Name = "gateway")]
    public string Gateway;

    public override string ToString()
    {
      return string.Format("Name: {0}, Connected: {1}, Gateway: {2}", Name, Connected, Gateway);
    }
  }
}
