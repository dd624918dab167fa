using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Signs in with one of the client certificates found on the system; the UI sees their names
    /// and answers with the index of its choice.
    /// </summary>
    public class CertificateLoginAction : AuthenticationLoginAction<LiveCertificateContract>
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }

        /// <summary>
        /// An index outside the list selects nothing.
        /// </summary>
        protected override void SubmitResponse(LiveCertificateContract contract)
        {
            Log.Trace("[FeedTask: certificateLoginAction]");

            var index = contract.SelectedCertificateIndex;
            SelectedCertificate = Certificates != null && index >= 0 && index < Certificates.Count
                ? Certificates[index]
                : null;
            SubmitWithLinks(contract.GotoControllerUrl, contract.GotoProvider);
        }

        /// <summary>
        /// The service answers with the certificate configured by name; a name that matches no
        /// certificate selects nothing.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            SelectedCertificate = configurationManager.GetAuthenticationCert(configurationManager.ServiceAuthenticationCertificateName);
            SubmitWithLinks(false);
        }

        protected override LiveCertificateContract CreateLoginContract()
        {
            Log.Debug("[Contract: certificateLoginAction]");

            return new LiveCertificateContract
            {
                Certificates = Certificates?.Select(certificate => certificate.Name).ToArray(),
                SelectedCertificateIndex = SelectedCertificateIndex()
            };
        }

        /// <summary>
        /// The selection may be another instance of a listed certificate, so it is matched by name
        /// as the sign-in step does; no selection or no match gives -1.
        /// </summary>
        private int SelectedCertificateIndex()
        {
            var selected = SelectedCertificate;
            if (Certificates == null || selected == null)
            {
                return -1;
            }

            return Certificates.FindIndex(certificate => ReferenceEquals(certificate, selected) || certificate.Name == selected.Name);
        }
    }
}
