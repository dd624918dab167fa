namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// The login step a handler hands over to. ControllerUrl comes first, so a result without a
    /// state starts the flow again at the server address. LoggingIn ends the sequence, and
    /// NeedsProcessing keeps the current handler to process its new input.
    /// </summary>
    public enum LoginState
    {
        ControllerUrl,
        TrustCertificate,
        IdentityProvider,
        SelectedProvider,
        OnBoardingOtp,
        LoggingIn,
        NeedsProcessing
    }
}
