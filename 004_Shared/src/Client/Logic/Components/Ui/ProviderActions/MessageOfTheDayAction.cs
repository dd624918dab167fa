/*
 * Shows a message of the day. The contract carries only the message, and any response just calls
 * the base Submit.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class MessageOfTheDayAction : RemedyAction<LiveMotdActionContract>
  {
    public MessageOfTheDayAction(string message)
        : base(message)
    {
    }

    public void Ok()
    {
    }

    public override string ToString()
    {
      return "Message: " + Message;
    }

    protected override void SubmitResponse(LiveMotdActionContract contract)
    {
      Debug.Log.Trace("[FeedTask: messageOfTheDay]");
      Submit();
    }

    protected override LiveMotdActionContract CreateRemedyContract()
    {
      Debug.Log.Debug("[Contract: messageOfTheDayAction]");
      // Unlike the other remedy contracts, no ShowSuccessfulCheck flag is sent.
      return new LiveMotdActionContract(Message);
    }
  }
}
