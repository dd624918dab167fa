/*
 * Represents a password prompt as a remedy step. The outgoing contract carries only the message
 * and the ShowSuccessfulCheck flag. A response contract's password is stored in Password and then
 * the base Submit is called.
 */
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class EnterPasswordCredentialsAction : RemedyAction<LiveEnterPasswordCredentialsActionContract>
  {
    public RemedyProperties RemedyProperties { get; }
    public string Password { get; private set; }

    public EnterPasswordCredentialsAction(string message, RemedyProperties remedyProperties)
        : base(message)
    {
      RemedyProperties = remedyProperties;
    }

    public void SubmitPassword(string password)
    {
      // The password is stored before Submit is called, so it is already set whenever Submit runs.
      Password = password;
      Submit();
    }

    public override string ToString()
    {
      // Password is left out of this text; only the properties and message appear.
      return string.Format("RemedyProperties: {0}, Message: {1}", RemedyProperties, Message);
    }

    protected override void SubmitResponse(LiveEnterPasswordCredentialsActionContract contract)
    {
      Debug.Log.Trace("[FeedTask: EnterPasswordCredentialAction]");
      SubmitPassword(contract.Password);
    }

    protected override LiveEnterPasswordCredentialsActionContract CreateRemedyContract()
    {
      Debug.Log.Debug("[Contract: enterPasswordCredential]");

      // Neither Password nor RemedyProperties goes into the contract.
      return new LiveEnterPasswordCredentialsActionContract(Message, ShowSuccessfulCheck);
    }
  }
}
