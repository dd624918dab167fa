using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Asks the user to confirm the certificate sign-in again; on confirmation the remedy handler
    /// signs fresh data with CreateSignedDataFunction.
    /// </summary>
    public class EnterPasswordCertificateAction : RemedyAction<LiveEnterPasswordCertificateActionContract>
    {
        public RemedyProperties RemedyProperties { get; }
        public Func<SignedData> CreateSignedDataFunction { get; }

        public EnterPasswordCertificateAction(string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction)
            : base(message)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string ToString()
        {
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}";
        }

        /// <summary>
        /// The reply carries no data, so any reply confirms.
        /// </summary>
        protected override void SubmitResponse(LiveEnterPasswordCertificateActionContract contract)
        {
            Log.Trace("[FeedTask: enterPasswordCertificateAction]");

            Submit();
        }

        protected override LiveEnterPasswordCertificateActionContract CreateRemedyContract()
        {
            Log.Debug("[Contract: enterPasswordCertificate]");

            return new LiveEnterPasswordCertificateActionContract(Message, ShowSuccessfulCheck);
        }
    }
}
