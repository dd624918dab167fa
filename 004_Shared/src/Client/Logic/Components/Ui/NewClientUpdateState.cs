namespace Shared.Client.Logic.Components.Ui
{
    /// <summary>
    /// Stage of a client update prompt; the UI receives the name as the update state.
    /// </summary>
    public enum NewClientUpdateState
    {
        Informed,
        Confirmed,
        Succeeded,
        ShowLink
    }
}
