namespace Shared.FIDO2
{
    /// <summary>
    /// The outcome of one security key operation: the answer in Result when ErrorCode holds
    /// NO_ERROR, otherwise the reason it failed.
    /// </summary>
    public class FIDO2Result
    {
        public string Result { get; set; }
        public FIDO2Error ErrorCode { get; set; }
    }
}
