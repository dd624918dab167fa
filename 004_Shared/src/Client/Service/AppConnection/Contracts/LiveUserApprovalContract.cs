/*
 * Action of type "user_approval" with no payload beyond the base fields.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveUserApprovalContract : LiveActionContract
  {
    public override string Type
    {
      get { return "user_approval"; }
    }
  }
}
