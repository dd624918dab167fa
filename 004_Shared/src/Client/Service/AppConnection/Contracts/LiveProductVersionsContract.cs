/*
 * Reports the client version string, which is null until set. ToString prints "Client: " followed
 * by it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveProductVersionsContract
  {
    [DataMember(Name = "client")]
    public string Client = null;

    public override string ToString()
    {
      return "Client: " + Client;
    }
  }
}
