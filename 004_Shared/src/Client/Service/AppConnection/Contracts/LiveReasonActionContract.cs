/*
 * Remedy action of type "reason" that collects a reason text, null until filled. ToString extends
 * the base output, for example "Message: m, Reason: r".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveReasonActionContract : LiveRemedyActionContract
  {
    public override string Type
    {
      get { return "reason"; }
    }

    [DataMember(Name = "reason")]
    public string Reason { get; set; }

    public LiveReasonActionContract(string message, bool showSuccessfulCheck = false) : base(message)
    {
      ShowSuccessfulCheck = showSuccessfulCheck;
    }

    public override string ToString()
    {
      return base.ToString() + ", Reason: " + Reason;
    }
  }
}
