/*
 * Abstract base for remedy actions. The protected constructor stores the message and sets
 * IsRemedyAction to true, so every subclass is flagged as a remedy. The changed, processing and
 * success-check flags start false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public abstract class LiveRemedyActionContract : LiveActionContract
  {
    [DataMember(Name = "message")]
    public string Message;

    [DataMember(Name = "changed")]
    public bool Changed;

    [DataMember(Name = "processing")]
    public bool Processing;

    [DataMember(Name = "showSuccessfulCheck")]
    public bool ShowSuccessfulCheck;

    protected LiveRemedyActionContract(string message)
    {
      Message = message;
      IsRemedyAction = true;
    }

    public override string ToString()
    {
      return "Message: " + Message;
    }
  }
}
