/*
 * System information of type "otpInformation". It adds a secret, barcode and OTP auth URL to the
 * inherited message and overrides the parent's "systemInformation" type.
 */
using System.Runtime.Serialization;
using Shared.Client.Resources;

namespace Shared.Client.Service.AppConnection.Contracts
{
  [DataContract]
  public class LiveOtpInformationContract : LiveSystemInformationContract
  {
    [DataMember(Name = "secret")]
    public string Secret;

    [DataMember(Name = "barcode")]
    public string Barcode;

    [DataMember(Name = "otpAuthUrl")]
    public string OtpAuthUrl;

    public override string Type
    {
      get { return "otpInformation"; }
    }
  }
}
