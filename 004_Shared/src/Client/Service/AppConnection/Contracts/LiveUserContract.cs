/*
 * Holds the user name; ToString prints "Name: " followed by it.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveUserContract
  {
    [DataMember(Name = "name")]
    public string Name;

    public override string ToString()
    {
      return "Name: " + Name;
    }
  }
}
