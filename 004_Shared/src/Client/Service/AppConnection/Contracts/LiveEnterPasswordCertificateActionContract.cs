/*
 * Remedy action of type "enterPasswordCertificate" that stores a message. Its success-check flag
 * stays false unless the caller passes true.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveEnterPasswordCertificateActionContract : LiveRemedyActionContract
  {
    public override string Type { get { return "enterPasswordCertificate"; } }

    public LiveEnterPasswordCertificateActionContract(string message, bool showSuccessfulCheck = false) : base(message)
    {
      ShowSuccessfulCheck = showSuccessfulCheck;
    }
  }
}
