namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// Outcome of one gateway pass: Continue while a request is pending, Aborted when there was
    /// nothing to send.
    /// </summary>
    public enum ProcessResult
    {
        Success,
        Failed,
        Continue,
        Aborted
    }
}
