/*
 * Turns OTP remedies into OtpAction requests and validates what the user enters. Consume creates
 * the action. InitiateAction looks up the OTP seed for the provider and hands the action to the
 * seed's InitializeAction, which picks the next step: push, FIDO2, showing a secret first, a
 * RADIUS challenge, or plain input. Process sends push actions to HandlePushResult and all other
 * OTP actions to HandleOtpResult. HandleOtpResult validates the entered code, shows success or an
 * error, and on a RADIUS reinitialization runs the seed setup again.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Remedy
{
    public partial class OtpRemedyHandler : ActionLifeCycleHandler
    {
        public OtpRemedyHandler(ActionLifeCycleLogic logic) : base(logic)
        {
        }

        /// <summary>
        /// If no seed can be obtained for the provider, the action is removed as cancelled rather
        /// than shown.
        /// </summary>
        protected override void InitiateAction(IRemedyAction action)
        {
            var otpAction = action as OtpAction;
            if (!InitializeOtpSeed(otpAction))
            {
                RemoveCancelledAction(action);
            }
        }

        public override void Consume(IConsumable consumable)
        {
            // Consumables of any other type are ignored. One OtpAction serves both a normal OTP
            // and an OTP challenge.
            var otp = consumable as RemedyOtp;
            if (otp != null)
            {
                // otp normal and otp challenge
                var otpAction = new OtpAction(otp.Message, otp.RemedyProperties);
                RequestAction(otpAction, otp.ActionIdentifier);
            }
        }

        /// <summary>
        /// Returns false only when Logic cannot provide a seed. Otherwise it replaces the RADIUS
        /// placeholder in the message before the seed sets up the action. Seeds that are not
        /// RadiusChallenge replace the placeholder with an empty string.
        /// </summary>
        bool InitializeOtpSeed(OtpAction action)
        {
            IOtpSeed otpSeed;
            if (!Logic.InitializeOtpSeed(action.RemedyProperties.ProviderId, out otpSeed))
            {
                return false;
            }
            // for radius
            action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.Message, otpSeed);

            otpSeed.InitializeAction(action, this);

            return true;
        }

        internal void RequestNewInput(OtpAction action)
        {
            Logic.RequestNewInput(action, action.Processing);
        }

        /// <summary>
        /// Shows the secret and barcode before the normal OTP input. Confirming and cancelling do
        /// the same thing: both remove the info request and show the OTP entry.
        /// </summary>
        internal void RequestOtpSeedInformationAction(SecretOtp otpSeed, OtpAction otpNormalAction)
        {
            var otpSeedInformation = otpSeed.ToInfoAction(otpNormalAction.Message);
            otpSeedInformation.OnUserInput += () =>
            {
                Logic.RemoveRequest(otpSeedInformation);
                Logic.RequestNewInput(otpNormalAction);
            };
            otpSeedInformation.OnCancel += () =>
            {
                Log.Info("OTP Seed action with message '" + otpSeedInformation.Message +
                         "' has been cancelled by the user.");
                Logic.RemoveRequest(otpSeedInformation);
                Logic.RequestNewInput(otpNormalAction);
            };
            Logic.RequestNewInput(otpSeedInformation);
        }

        private void HandleOtpResult(OtpAction action)
        {
            // Carries the typed code and any RADIUS state, with push, FIDO2 and sendPassword all
            // false.
            var otpRequest = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, false, false, false);
            try
            {
                // This local flag is never set, so the validation cannot be cancelled from here.
                var cancelled = false;
                Logic.ValidateOtp(otpRequest, ref cancelled);

                ShowSuccessfulFeedback(action);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.UiError.IfGlobalOtherwiseLocalError();
                action.ExtraErrorMessage = e.UiError.ExtraMessage;
                Logic.RequestNewInput(action);
            }
            catch (RadiusReinitializeException e)
            {
                action.ExtraErrorMessage = e.ExtraMessage;
                if (InitializeOtpSeed(action))
                {
                    action.ErrorMessage = new ErrorMessage (DisplayMessages.RadiusReEnter);
                }
                else
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }
                Logic.RequestNewInput(action);
            }
        }

        public override void Process(IRemedyAction action)
        {
            var otpAction = action as OtpAction;
            if (otpAction != null)
            {
                // Push actions are only finished here once their background task has a result.
                // HandlePushResult returns without acting until then.
                if (otpAction.Push)
                {
                    HandlePushResult(otpAction);
                }
                else
                {
                    HandleOtpResult(otpAction);
                }
            }
        }
    }
}
