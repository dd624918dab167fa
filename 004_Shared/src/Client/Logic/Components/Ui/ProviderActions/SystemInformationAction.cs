/*
 * Shows a plain message: CreateContract sends only the message, and SubmitResponse answers any
 * response contract by calling Submit without reading its content. OtpSeedInformationAction
 * derives from it, replacing the contract but keeping this response handling.
 */
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class SystemInformationAction : Action<LiveSystemInformationContract>
    {
        public SystemInformationAction(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return $"Message: {Message}";
        }

        protected override void SubmitResponse(LiveSystemInformationContract contract)
        {            
            Log.Trace("[FeedTask: systemInformation]");

            // The contract's fields are ignored, so any response counts as the acknowledgement.
            Submit();
        }

        internal override LiveSystemInformationContract CreateContract()
        {
            Log.Debug("[Contract: systemInformation]");

            return new LiveSystemInformationContract()
            {
              Message = Message
            };
        }
    }
}
