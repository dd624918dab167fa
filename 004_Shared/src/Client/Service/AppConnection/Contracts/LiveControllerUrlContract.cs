/*
 * Login step of type "controllerUrl". It adds its own URL error message and flags for a key in
 * memory, clearing the URL and a saved URL, each defaulting to false.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveControllerUrlContract : LiveLoginContract
  {
    [DataMember(Name = "controllerUrlErrorMessage")]
    public string ControllerUrlErrorMessage;

    [DataMember(Name = "spaKeyInMemory")]
    public bool SpaKeyInMemory;

    [DataMember(Name = "clearControllerUrl")]
    public bool ClearControllerUrl;

    [DataMember(Name = "savedUrl")]
    public bool SavedUrl;

    public override string Type
    {
      get { return "controllerUrl"; }
    }
  }
}
