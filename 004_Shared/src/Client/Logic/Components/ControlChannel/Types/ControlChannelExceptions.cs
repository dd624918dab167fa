/*
 * Declares three exception types that add no members of their own, so callers can tell these
 * failures apart only by catching each specific type.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    using System;

    public class NewEntitlementTokenRequiredException : Exception
    {
        /// <summary>
        /// Only this type can be built without an inner exception; the other two always require
        /// one.
        /// </summary>
        public NewEntitlementTokenRequiredException(string message)
            : base(message)
        { }

        public NewEntitlementTokenRequiredException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }

    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
