/*
 * Action of type "systemInformation" carrying a message, not flagged as a remedy. Subclasses reuse
 * the message and override the type.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveSystemInformationContract : LiveActionContract
  {
    [DataMember(Name = "message")]
    public string Message;

    public override string Type
    {
      get { return "systemInformation"; }
    }

    public override string ToString()
    {
      return "Message: " + Message;
    }
  }
}
