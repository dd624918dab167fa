/*
 * Remedy action of type "otp" that asks for a one-time code. The push and FIDO2 modes and an extra
 * error text are set at construction, and the entered code arrives in Pin.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveOtpActionContract : LiveRemedyActionContract
  {
    public override string Type
    {
      get { return "otp"; }
    }

    [DataMember(Name = "push")]
    public bool Push { get; set; }

    [DataMember(Name = "fido2")]
    public bool FIDO2 { get; set; }

    [DataMember(Name = "extraErrorMessage")]
    public string ExtraErrorMessage { get; set; }

    [DataMember(Name = "pin")]
    public string Pin { get; set; }

    public LiveOtpActionContract(
      string message, string extraErrorMessage, bool push, bool fido2, bool showSuccessfulCheck = false) : base(message)
    {
      Push = push;
      FIDO2 = fido2;
      ExtraErrorMessage = extraErrorMessage;
      ShowSuccessfulCheck = showSuccessfulCheck;
    }

    /// <summary>
    /// Prints only Pin, replacing the base output that would show the message.
    /// </summary>
    public override string ToString()
    {
      return "Pin: " + Pin;
    }
  }
}
