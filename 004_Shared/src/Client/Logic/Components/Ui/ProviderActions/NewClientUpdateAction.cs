/*
 * Reports a client update. The contract carries the update state as a string plus the update link,
 * and a response only calls the base Submit.
 */
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class NewClientUpdateAction : RemedyAction<LiveNewClientUpdateContract>
  {
    public NewClientUpdateState UpdateState { get; set; }
    public string UpdateLink { get; set; }

    protected override void SubmitResponse(LiveNewClientUpdateContract contract)
    {
      Submit();
    }

    protected override LiveNewClientUpdateContract CreateRemedyContract()
    {
      Debug.Log.Debug("[Contract: NewClientUpdateAction]");
      return new LiveNewClientUpdateContract
      {
        UpdateState = UpdateState.ToString(),
        UpdateLink = UpdateLink
      };
    }
  }
}
