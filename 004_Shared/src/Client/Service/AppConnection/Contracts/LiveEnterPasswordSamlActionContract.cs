/*
 * Remedy action of type "enterPasswordSaml". It adds a name, serialized as "name", to the message
 * and the optional success-check flag set by its constructor.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveEnterPasswordSamlActionContract : LiveRemedyActionContract
  {
    [DataMember(Name = "name")]
    public string Name;

    public override string Type { get { return "enterPasswordSaml"; } }

    public LiveEnterPasswordSamlActionContract(string name, string message, bool showSuccessfulCheck = false) : base(message)
    {
      Name = name;
      ShowSuccessfulCheck = showSuccessfulCheck;
    }
  }
}
