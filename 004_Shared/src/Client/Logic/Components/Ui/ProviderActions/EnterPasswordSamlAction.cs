/*
 * Represents a SAML password step as a remedy action. The outgoing contract carries Name, Message
 * and ShowSuccessfulCheck. A response reads nothing from its contract and only calls the base
 * Submit.
 */
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class EnterPasswordSamlAction : RemedyAction<LiveEnterPasswordSamlActionContract>
  {
    public RemedyProperties RemedyProperties { get; }
    public string Name { get; }

    public EnterPasswordSamlAction(string name, string message, RemedyProperties remedyProperties)
        : base(message)
    {
      Name = name;
      RemedyProperties = remedyProperties;
    }

    protected override void SubmitResponse(LiveEnterPasswordSamlActionContract contract)
    {
      Debug.Log.Trace("[FeedTask: EnterPasswordSamlAction]");
      // The contract is used only as a signal; no field of it is stored.
      Submit();
    }

    protected override LiveEnterPasswordSamlActionContract CreateRemedyContract()
    {
      Debug.Log.Debug("[Contract: enterPasswordSaml]");

      // RemedyProperties is kept on the action but not sent in the contract.
      return new LiveEnterPasswordSamlActionContract(Name, Message, ShowSuccessfulCheck);
    }
  }
}
