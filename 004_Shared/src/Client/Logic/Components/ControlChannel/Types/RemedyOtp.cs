/*
 * Remedy actions for a one-time password request, in a plain form and in a form that adds an error
 * message. RemedyOtp reports Otp through a virtual Type, and RemedyOtpWithError overrides it to
 * report OtpWithError. Code that switches on Type therefore sees the subclass as its own case.
 * Message and ErrorMessage can be set only through the constructors, while ActionIdentifier stays
 * publicly settable.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyOtp : IRemedyControlChannelAction
    {
        public virtual ControlChannelType Type => ControlChannelType.Otp;
        public string Message { get; private set; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; set; }

        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
            Message = message;
        }

        public override string ToString()
            => $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }

    public class RemedyOtpWithError : RemedyOtp
    {
        public RemedyOtpWithError(string message, RemedyProperties remedyProperties, string actionIdentifier,
            string errorMessage) : base(message, remedyProperties, actionIdentifier)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; private set; }

        public override ControlChannelType Type => ControlChannelType.OtpWithError;

        /// <summary>
        /// Unlike the base class, this text has no labels or quotes around the values.
        /// </summary>
        public override string ToString() => $"[RemedyOtpWithErrorMessage {Message} {RemedyProperties} {ErrorMessage}]";
    }
}
