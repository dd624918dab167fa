/*
 * Asks whether to trust a certificate: CreateLoginContract sends the switch flag, fingerprint,
 * name and current trust choice, and each way of answering ends in Submit(bool, bool), which
 * records the choice and hands off to SubmitWithLinks.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class TrustCertificateAction : LoginAction<LiveTrustCertificateContract>
    {
        public bool SwitchController { get; set; }
        public string CertificateFingerprint { get; set; }
        public string CertificateName { get; set; }
        public bool TrustCertificate { get; set; }


        /// <summary>
        /// Overload of the inherited Submit; the trust choice is stored before SubmitWithLinks
        /// runs.
        /// </summary>
        public void Submit(bool trustCertificate, bool gotoControllerUrl)
        {
            this.TrustCertificate = trustCertificate;

            // The second link flag is always false here, whatever the response contained.
            SubmitWithLinks(gotoControllerUrl, false);
        }

        protected override void SubmitResponse(LiveTrustCertificateContract contract)
        {            
            Log.Trace("[FeedTask: trustCertificateAction]");

            Log.Debug($"trustCertificate '{contract.TrustCertificate}'");

            // The response's trust choice and controller flag are forwarded unchanged, e.g.
            // TrustCertificate true and GotoControllerUrl false give Submit(true, false).
            Submit(contract.TrustCertificate, contract.GotoControllerUrl);
        }

        /// <summary>
        /// Declines trust and requests the controller link: Submit(false, true) leaves
        /// TrustCertificate false; the configuration manager argument is not used.
        /// </summary>
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            this.Submit(false, true);
        }

        protected override LiveTrustCertificateContract CreateLoginContract()
        {
            Log.Debug("[Contract: trustCertificateAction]");

            // TrustCertificate reflects the last stored choice, so a contract built after Submit
            // reports the user's answer.
            return new LiveTrustCertificateContract()
            {
                SwitchController = SwitchController,
                CertificateFingerprint = CertificateFingerprint,
                CertificateName = CertificateName,
                TrustCertificate = TrustCertificate
            };
        }
    }
}
