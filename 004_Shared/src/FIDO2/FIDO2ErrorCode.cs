namespace Shared.FIDO2
{
    /// <summary>
    /// Errors of a security key operation. The values up to 0xFF are the CTAP2 status codes the
    /// key reports; DEVICE_NOT_FOUND is raised on this side when no key is reachable.
    /// </summary>
    public enum FIDO2ErrorCode
    {
        NO_ERROR = 0x00,
        CREDENTIAL_EXCLUDED = 0x19,
        NO_CREDENTIALS = 0x2E,
        USER_ACTION_TIMEOUT = 0x2F,
        PIN_REQUIRED = 0x36,
        DEVICE_NOT_FOUND = 0x100,
    }
}
