/*
 * Base data contract for actions sent to the app, carrying an id, error state and a remedy flag.
 * Each subclass fixes its type string through the abstract Type property.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public abstract class LiveActionContract
  {
    [DataMember(Name = "id")]
    public string Id;

    [DataMember(Name = "errorMessage")]
    public string ErrorMessage;

    [DataMember(Name = "hasError")]
    public bool HasError;

    [DataMember(Name = "isRemedyAction")]
    public bool IsRemedyAction;

    [DataMember(Name = "type")]
    public abstract string Type { get; }

    public override string ToString()
    {
      return "Id: " + Id + ", ErrorMessage: " + ErrorMessage + ", Type: " + Type;
    }
  }
}
