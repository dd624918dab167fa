/*
 * Remedy action of type "display_message". Its only payload is the message, which the base
 * constructor stores while setting IsRemedyAction.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveDisplayMessageActionContract : LiveRemedyActionContract
  {
    public override string Type
    {
      get { return "display_message"; }
    }

    public LiveDisplayMessageActionContract(string message) : base(message)
    {
    }
  }
}
