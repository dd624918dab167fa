namespace Shared.FIDO2
{
    /// <summary>
    /// An error from a security key operation. A value type, so an unset error reads as
    /// NO_ERROR and never as null.
    /// </summary>
    public struct FIDO2Error
    {
        public FIDO2ErrorCode error_code;

        /// <summary>
        /// True when the user did not act on the key in time: the operation can simply be
        /// started again.
        /// </summary>
        public bool ShouldRetry()
        {
            return error_code == FIDO2ErrorCode.USER_ACTION_TIMEOUT;
        }

        /// <summary>
        /// True when the key in use is the wrong one: not registered for this user when
        /// authenticating, already registered when registering.
        /// </summary>
        public bool IsInvalidKey()
        {
            return error_code == FIDO2ErrorCode.NO_CREDENTIALS || error_code == FIDO2ErrorCode.CREDENTIAL_EXCLUDED;
        }

        public override string ToString()
        {
            return error_code.ToString();
        }
    }
}
