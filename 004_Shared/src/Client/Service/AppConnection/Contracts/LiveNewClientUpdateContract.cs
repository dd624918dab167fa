/*
 * Remedy action of type "client_new_update", built with an empty message. The update state and
 * link are set after construction and serialize as "updateState" and "updateLink".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveNewClientUpdateContract : LiveRemedyActionContract
  {
    [DataMember(Name = "updateState")]
    public string UpdateState;
    [DataMember(Name = "updateLink")]
    public string UpdateLink;

    public override string Type
    {
      get { return "client_new_update"; }
    }

    public LiveNewClientUpdateContract() : base("") {
    }
  }
}
