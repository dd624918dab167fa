/*
 * Base class for login handlers that finish a login at the controller. It keeps the controller
 * login API, the shared LoginData and a display message set. It wraps three controller calls for
 * subclasses: login, storing the client certificate, and fetching an onboarding OTP seed. The
 * two-argument constructor uses the default authentication messages; the certificate handler
 * passes its own message set.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Provides common methods for a manual login. Should usually be the last step in every controllerLogin.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : ILoginAction, new()
    {
        protected readonly IControllerLoginApi LoginApi;
        /// <summary>
        /// This LoginData instance is shared with LoginLogic and the other handlers, so values set
        /// on it, such as the OTP message and seed, are visible to later states.
        /// </summary>
        protected readonly LoginData LoginData;
        private readonly AuthenticationDisplayMessages _displayMessages;

        protected ConnectLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, LoginData loginData) 
            : this(actionCenter, loginApi, loginData, new AuthenticationDisplayMessages())
        { }
        
        protected ConnectLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
        {
            LoginApi = loginApi;
            LoginData = loginData;
            _displayMessages = displayMessages;
        }

        /// <summary>
        /// Login without using authorize.
        /// </summary>
        protected void Login()
        {
            try
            {
                // LoginData and this handler's message set are passed on together.
                LoginApi.Login(LoginData, _displayMessages);
            }
            catch (OnBoardingOtpException e)
            {
                // The OTP message is recorded on LoginData before the rethrow. Subclasses
                // therefore have it even if they only catch the exception. A bare throw keeps the
                // original stack trace.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                throw;
            }
        }

        protected void StoreLoginDetails()
        {
            LoginApi.StoreClientCertificate();
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed();
        }
    }
}
