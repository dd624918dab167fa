/*
 * Drives PlapLoginHandler by posting prompt actions to a real ActionCenter and setting its
 * ConnectionStatus, then reads the contract's status, messages, error and onboarding fields. Login
 * and Onboard succeed only while a matching prompt is pending. They answer that prompt by filling
 * its fields and raising OnUserInput once. Initialize compares the requesting user with the one
 * that holds the connection, ignoring letter case, and it clears earlier errors.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Torlavio.Stratus.WindowsClient.Plap.Configuration;
using Torlavio.Stratus.WindowsClient.Plap.RpcService;
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Xunit;
using static Torlavio.Stratus.WindowsClient.Plap.RpcService.PlapLoginHandler;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The states PlapLoginHandler reports to the credential provider, from the actions and the
    /// connection status of the action center, over the PLAP application's in-memory storage.
    /// </summary>
    public class PlapLoginHandlerTests
    {
        private readonly ActionCenter _center = new ActionCenter();
        private readonly ServiceSettingsManager _settings;
        private readonly PlapLoginHandler _handler;

        public PlapLoginHandlerTests()
        {
            var keychain = new Keychain("EvsaTixTest:");
            _settings = new ServiceSettingsManager(new PlapSecureStorage(null, keychain), keychain);
            _handler = new PlapLoginHandler(_center, _settings);
        }

        /// <summary>
        /// Each read builds a new contract, so it shows the action center's state at that moment.
        /// </summary>
        private string Status => _handler.GetPlapLoginContract().Status;

        [Fact]
        public void AnswersTheCredentialsPromptOnceWithTheGivenCredentials()
        {
            // With no prompt pending, Login has nothing to answer: it returns false and the status
            // stays "Stopped".
            Assert.False(_handler.Login(new Credentials("user1", "secret")));
            Assert.Equal("Stopped", Status);

            var prompt = new CredentialsLoginAction();
            var submitted = 0;
            prompt.OnUserInput += () => submitted++;
            _center.RequestNewInput(prompt);
            // A pending credentials prompt makes the handler report Initialized. Posting the
            // prompt by itself raises no user input.
            Assert.Equal(InitializeStatusCode.Initialized, _handler.IsInitialized());
            Assert.Equal(0, submitted);

            // Login writes Username and Password into the prompt and raises OnUserInput exactly
            // once.
            Assert.True(_handler.Login(new Credentials("user1", "secret")));
            Assert.Equal(1, submitted);
            Assert.Equal(("user1", "secret"), (prompt.Username, prompt.Password));
            // The credentials go only to the prompt; the username held in the settings stays
            // empty.
            Assert.Equal("", _settings.GetCredentials().Username);
            var waiting = _handler.GetPlapLoginContract();
            Assert.Equal(("Waiting", "Signing into EvsaTix SDP", ""), (waiting.Status, waiting.WaitingMessage, waiting.Error));

            // While waiting, the message follows the connection status. PartiallyConnected still
            // counts as Waiting, with its own PlapStatus text, and only Connected gives Success.
            _center.ConnectionStatus = ConnectionStatus.Connecting;
            Assert.Equal("Connecting to EvsaTix SDP", _handler.GetPlapLoginContract().WaitingMessage);
            _center.ConnectionStatus = ConnectionStatus.PartiallyConnected;
            Assert.Equal("Waiting", Status);
            Assert.Equal("Connected to some gateways but not all.", _handler.PlapStatus);
            _center.ConnectionStatus = ConnectionStatus.Connected;
            Assert.Equal("Success", Status);
            Assert.Equal("Connected", _handler.PlapStatus);
        }

        [Fact]
        public void ReportsPromptErrorsOnceEachWithAFullStop()
        {
            // A prompt posted with an error puts the contract into Error with that text, and the
            // text is kept once in LastErrors.
            _center.RequestNewInput(new CredentialsLoginAction { ErrorMessage = new ErrorMessage("Authentication failed. Check your password.") });
            var contract = _handler.GetPlapLoginContract();
            Assert.Equal(("Error", "Authentication failed. Check your password."), (contract.Status, contract.Error));
            Assert.Equal(new[] { "Authentication failed. Check your password." }, _handler.LastErrors);

            // CleanUp drops the previous prompt. A trust-certificate prompt posted without a
            // message is reported as the fixed error "Missing root certificate.".
            _center.CleanUp();
            _center.RequestNewInput(new TrustCertificateAction());
            Assert.Equal("Missing root certificate.", _handler.GetPlapLoginContract().Error);

            // A new Initialize clears LastErrors. With only the trust prompt pending it answers
            // Initializing, and the status returns to Waiting.
            Assert.Equal(InitializeStatusCode.Initializing, _handler.Initialize("user1", "corp", null, false));
            Assert.Empty(_handler.LastErrors);
            Assert.Equal("Waiting", Status);
        }

        [Fact]
        public void OffersOnboardingUntilAPinIsSubmitted()
        {
            // Onboard returns false before any onboarding prompt exists.
            Assert.False(_handler.Onboard("123456"));
            var onboarding = new OnBoardingOtpAction { Secret = "SEED", Message = "Enrol now" };
            var submitted = 0;
            onboarding.OnUserInput += () => submitted++;
            _center.RequestNewInput(onboarding);

            var offer = _handler.GetPlapLoginContract();
            // The offer passes the secret and message through unchanged; no image was set, so
            // OnboardingImage is null.
            Assert.Equal(("OnboardingRequired", "SEED", "Enrol now", null), (offer.Status, offer.OnboardingSecret, offer.OnboardingMessage, offer.OnboardingImage));
            Assert.Equal(0, submitted);

            // Submitting the PIN stores it as Otp, raises OnUserInput once and puts the handler
            // back into Waiting.
            Assert.True(_handler.Onboard("123456"));
            Assert.Equal(("123456", 1), (onboarding.Otp, submitted));
            Assert.Equal("Waiting", Status);

            // In push mode, with no message of its own, the waiting text falls back to the default
            // push message.
            onboarding.Push = onboarding.WaitingPush = true;
            onboarding.Message = null;
            Assert.Equal(DisplayMessages.DefaultOnBoardingOtpPushMessage, _handler.GetPlapLoginContract().WaitingMessage);
        }

        [Fact]
        public void InitializesOnlyWhenNoOtherUserHoldsTheConnection()
        {
            _center.RequestNewInput(new CredentialsLoginAction());
            _center.ConnectionStatus = ConnectionStatus.Connected;
            Assert.Equal(InitializeStatusCode.AlreadyLoggedIn, _handler.Initialize("User1", "CORP", @"corp\user1", true));
            Assert.Equal(InitializeStatusCode.OtherUserLoggedIn, _handler.Initialize("user2", "corp", @"corp\user1", true));
            Assert.Equal(InitializeStatusCode.Initializing, _handler.IsInitialized());

            _center.ConnectionStatus = ConnectionStatus.Idle;
            // Once the connection is Idle, another user can initialize and gets Initialized at
            // once, because a credentials prompt is still pending.
            Assert.Equal(InitializeStatusCode.Initialized, _handler.Initialize("user2", "corp", @"corp\user1", false));
            // RequestLogout returns false while the connection is Idle.
            Assert.False(_handler.RequestLogout());
        }
    }
}
