/*
 * Remedy action of type "enterPasswordCredentials" whose Password, under the key "password",
 * carries the entered password. The constructor sets only the message and the success-check flag,
 * leaving Password null.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveEnterPasswordCredentialsActionContract : LiveRemedyActionContract
  {
    public override string Type { get { return "enterPasswordCredentials"; } }

    [DataMember(Name="password")]
    public string Password { get; set; }

    public LiveEnterPasswordCredentialsActionContract(string message, bool showSuccessfulCheck = false) : base(message)
    {
      ShowSuccessfulCheck = showSuccessfulCheck;
    }

  }
}
