/*
 * Carries a result of any type and the id it answers, as a data contract.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts.Incoming
{
  [DataContract]
  public class ActionResultLiveContract
  {
    [DataMember(Name = "result")]
    public object Result { get; set; }

    [DataMember(Name = "id")]
    public string Id { get; set; }
  }
}
