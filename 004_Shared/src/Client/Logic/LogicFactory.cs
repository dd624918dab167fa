/*
 * Assembles the client's business logic from one shared set of services. The public constructors
 * fill in defaults and all end in the private one: a new ActionCenter, ProviderHandlerFactory and
 * TokenProvider, a NullVersionUpdateLogic when no update logic is given, and a tun driver built
 * from a text communication factory. The private constructor creates the claims handler,
 * certificate provider and controller APIs once and passes the same instances to the per-component
 * factories. CreateBusinessLogic hands these factories and services to a new BusinessLogic, and
 * the small factories later in the file build its components from LoginData.
 */
using System;
using Shared.Base.Types;
using Shared.CodeAnalysis;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Remedy;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.TunDriver;
using Shared.Client.Logic.Components.TunDriver.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserApproval;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.FIDO2;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    [UsedByTauriGui(AsInterface = true)]
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly ActionCenter _actionCenter;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly UserApprovalLogic _userApprovalLogic;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly TunDriverLogicFactory _tunDriverLogicFactory;
        private readonly RemedyLogicFactory _remedyLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;

        /// <summary>
        /// These properties read through _appConfig on every access, so they work only after the
        /// constructor has assigned _appConfig.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory)
            : this(appConfig, tunTextCommunicationFactory, new ActionCenter())
        {
        }

        /// <summary>
        /// Adds a new ProviderHandlerFactory; that overload then supplies a NullVersionUpdateLogic
        /// as update logic.
        /// </summary>
        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory, ActionCenter actionCenter)
            : this(appConfig, tunTextCommunicationFactory, actionCenter, new ProviderHandlerFactory())
        {
        }

        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory, IVersionUpdateLogic versionUpdateLogic)
            : this(appConfig, tunTextCommunicationFactory, new ActionCenter(), versionUpdateLogic)
        {
        }

        /// <summary>
        /// Builds the default tun driver from the text communication factory and supplies a new
        /// TokenProvider.
        /// </summary>
        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic)
            : this(appConfig, CreateDefaultTunDriver(tunTextCommunicationFactory), actionCenter, versionUpdateLogic, new TokenProvider(), new ProviderHandlerFactory())
        {
        }

        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory, ActionCenter actionCenter,
            ProviderHandlerFactory providerHandlerFactory)
            : this(appConfig, CreateDefaultTunDriver(tunTextCommunicationFactory), actionCenter, new NullVersionUpdateLogic(), new TokenProvider(),
                providerHandlerFactory)
        {
        }

        /// <summary>
        /// Takes a ready tun driver, so no text communication factory is needed.
        /// </summary>
        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITunDriver tunDriver, ActionCenter actionCenter, IVersionUpdateLogic versionUpdateLogic)
            : this(appConfig, tunDriver, actionCenter, versionUpdateLogic, new TokenProvider(), new ProviderHandlerFactory())
        {
        }

        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITunDriver tunDriver, ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory)
            : this(appConfig, tunDriver, actionCenter, new NullVersionUpdateLogic(), new TokenProvider(), providerHandlerFactory)
        {
        }

        /// <summary>
        /// For a host that brings its own untrusted claims handler: the handler and the token
        /// provider it renews are the ones every created logic uses.
        /// </summary>
        [UsedImplicitly]
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory tunTextCommunicationFactory, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler)
            : this(appConfig, CreateDefaultTunDriver(tunTextCommunicationFactory), actionCenter, versionUpdateLogic, tokenProvider,
                new ProviderHandlerFactory(), untrustedClaimsHandler)
        {
        }

        /// <summary>
        /// untrustedClaimsHandler defaults to null so that overloads without one get a handler
        /// built here. The overload that passes its own handler hands that instance to every
        /// factory below.
        /// </summary>
        private LogicFactory(AppConfiguration appConfig,
            ITunDriver tunDriver,
            ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            ProviderHandlerFactory providerHandlerFactory,
            UntrustedClaimsHandler untrustedClaimsHandler = null)
        {
            // _appConfig must be set before the claims handler is built, because TimeoutSettings,
            // SettingsManager and SecureStorage read through it.
            _appConfig = appConfig;
            _tokenProvider = tokenProvider;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            // The claims handler, unless given, is built first because the controller API and several factories
            // below depend on it.
            untrustedClaimsHandler = untrustedClaimsHandler ?? new UntrustedClaimsHandler(SettingsManager, appConfig.SystemInformationProvider,
                appConfig.DemandClaimProvider, appConfig.DeviceScriptHandler, TimeoutSettings.RunScriptTimeout, TimeoutSettings.DeviceClaimsUpdateInterval);
            // One certificate provider, built on the shared token provider, goes to both
            // controller APIs, the tun driver, sites, site status and controller factories, and to
            // every BusinessLogic.
            _certificateProvider = new CertificateProvider(appConfig.SecureStorage, _tokenProvider);
            // This single ControllerApi backs the login API and is passed as the remedy action
            // handler. It also goes to the controller, site status and client idle factories, and
            // its connection timeout is read once here.
            ControllerApi controllerApi = new ControllerApi(SecureStorage, _certificateProvider, _tokenProvider, untrustedClaimsHandler, TimeoutSettings.ConnectionTimeout);
            ControllerLoginApi controllerLoginApi = new ControllerLoginApi(controllerApi, _certificateProvider, SecureStorage, _tokenProvider);
            LoginHandlerFactory loginHandlerFactory = new LoginHandlerFactory(providerHandlerFactory, appConfig.SettingsManager, appConfig.SecureStorage, actionCenter,
                controllerLoginApi, appConfig.FIDO2Communication);

            _userApprovalLogic = new UserApprovalLogic(_actionCenter, appConfig.SettingsManager);
            _loginLogicFactory = new LoginLogicFactory(loginHandlerFactory);
            // The same tunDriver also goes to SitesLogicFactory, so tunnel control and gateway
            // communication use one driver.
            _tunDriverLogicFactory = new TunDriverLogicFactory(tunDriver, _certificateProvider);
            _remedyLogicFactory = new RemedyLogicFactory(actionCenter, controllerApi, untrustedClaimsHandler, providerHandlerFactory, appConfig.FIDO2Communication);
            _controllerLogicFactory = new ControllerLogicFactory(SettingsManager.IsService, _appConfig.SystemInformationProvider.DeviceInfo, controllerApi, _actionCenter, providerHandlerFactory, tokenProvider, _certificateProvider);
            // The sites factory reads the timeout settings once here and keeps them. The
            // TimeoutSettings property, by contrast, reads them again on each use.
            _sitesLogicFactory = new SitesLogicFactory(tunDriver, appConfig.SettingsManager.TimeoutSettings, _tokenProvider, untrustedClaimsHandler, _certificateProvider);
            _siteStatusProviderFactory = new SiteStatusProviderFactory(_tokenProvider, _certificateProvider, controllerApi, untrustedClaimsHandler);
            _clientIdleLogicFactory = new ClientIdleLogicFactory(SettingsManager.IsService, controllerApi, _appConfig.SystemInformationProvider);
        }

        /// <summary>
        /// Each call returns a new BusinessLogic, but every instance shares this factory's
        /// sub-factories, token and certificate providers, action center, user approval and update
        /// logic. waitForReady is passed through unchanged.
        /// </summary>
        [MustUseReturnValue]
        public BusinessLogic CreateBusinessLogic(Boolean waitForReady = true)
        {
            return new BusinessLogic(_loginLogicFactory, _tunDriverLogicFactory, _remedyLogicFactory, _controllerLogicFactory, _sitesLogicFactory,
                _siteStatusProviderFactory, _clientIdleLogicFactory, _appConfig,
                _userApprovalLogic, _versionUpdateLogic, _tokenProvider, _actionCenter, _certificateProvider, _appConfig.SystemInformationProvider, waitForReady);
        }

        /// <summary>
        /// The communication object wraps the RPC service and the given factory, and the returned
        /// driver is built on that communication.
        /// </summary>
        private static ITunDriver CreateDefaultTunDriver(ITextCommunicationFactory communicationFactory)
        {
            TunDriverRpcService rpcService = new TunDriverRpcService();
            TunDriverCommunication tunDriverCommunication = new TunDriverCommunication(rpcService, communicationFactory);
            return new TunDriver(tunDriverCommunication);
        }
    }

    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        /// <summary>
        /// The optional arguments pass straight through, so a null unparsedControllerUrl reaches
        /// LoginLogic as null.
        /// </summary>
        [MustUseReturnValue]
        public LoginLogic Create(LoginData loginData, Boolean autoLogin = false, String unparsedControllerUrl = null)
        {
            return new LoginLogic(_loginHandlerFactory, loginData, autoLogin, unparsedControllerUrl);
        }
    }

    public class TunDriverLogicFactory
    {
        private readonly ITunDriver _tunDriver;
        private readonly ICertificateProvider _certificateProvider;

        public TunDriverLogicFactory(ITunDriver tunDriver, ICertificateProvider certificateProvider)
        {
            _tunDriver = tunDriver;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Each created logic gets a fresh backoff timeout from
        /// TimeoutSettings.CreateBackoffTimeout. The tun driver and certificate provider are shared
        /// by all of them.
        /// </summary>
        [MustUseReturnValue]
        public TunDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            return new TunDriverLogic(_tunDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
        }
    }

    public class RemedyLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        /// <summary>
        /// LogicFactory passes its shared ControllerApi here.
        /// </summary>
        private readonly IRemedyActionHandler _actionHandler;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;

        public RemedyLogicFactory(ActionCenter actionCenter,
            IRemedyActionHandler actionHandler,
            UntrustedClaimsHandler untrustedClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory,
            IFIDO2Communication fido2Communication)
        {
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// Only the identity provider is taken from loginData, and a null loginData throws
        /// NullReferenceException.
        /// </summary>
        [MustUseReturnValue]
        public ActionLifeCycleLogic Create(LoginData loginData)
        {
            return new ActionLifeCycleLogic(loginData.IdentityProvider, _actionCenter, _actionHandler, _untrustedClaimsHandler, _providerHandlerFactory, _fido2Communication);
        }
    }

    public class ControllerLogicFactory
    {
        private readonly Boolean _isService;
        private readonly DeviceInfo _deviceInfo;
        private readonly ControllerApi _controllerApi;
        private readonly ActionCenter _actionCenter;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(Boolean isService, DeviceInfo deviceInfo, ControllerApi controllerApi, ActionCenter actionCenter,
            ProviderHandlerFactory providerHandlerFactory, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _deviceInfo = deviceInfo;
            _controllerApi = controllerApi;
            _actionCenter = actionCenter;
            _providerHandlerFactory = providerHandlerFactory;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// The controller URL and identity provider come from loginData. The service flag and
        /// device info were fixed when the factory was built.
        /// </summary>
        [MustUseReturnValue]
        public ControllerLogic Create(LoginData loginData)
        {
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider, _controllerApi, _deviceInfo, _actionCenter, _providerHandlerFactory, _tokenProvider, _certificateProvider);
        }
    }

    public class SitesLogicFactory
    {
        private readonly ITunDriver _tunDriver;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(ITunDriver tunDriver, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler,
            ICertificateProvider certificateProvider)
        {
            _tunDriver = tunDriver;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// A new GatewayLogicFactory is built on each call, bound to the given status provider and
        /// remedy consumer, so each SitesLogic's gateways are created with that pair. Its text
        /// communication runs over the shared tun driver.
        /// </summary>
        [MustUseReturnValue]
        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            GatewayLogicFactory gatewayLogicFactory = new GatewayLogicFactory(new Components.ControlChannel.Factory.TunDriverTextCommunicationFactory(_tunDriver), _timeoutSettings,
                _tokenProvider, _untrustedClaimsHandler, _certificateProvider, siteStatusProvider, remedyConsumer);
            // GatewayLogoutTimeout comes from the settings captured when the factory was
            // constructed.
            return new SitesLogic(gatewayLogicFactory, _timeoutSettings.GatewayLogoutTimeout);
        }
    }

    public class SiteStatusProviderFactory
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;

        public SiteStatusProviderFactory(ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi,
            IUntrustedClaimsHandler untrustedClaimsHandler)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
        }

        /// <summary>
        /// Binds the provider to this login's controller URL and identity provider; its other
        /// dependencies are shared.
        /// </summary>
        [MustUseReturnValue]
        public SiteStatusProvider Create(LoginData loginData)
        {
            return new SiteStatusProvider(loginData.ControllerUrl, loginData.IdentityProvider, _tokenProvider, _certificateProvider, _controllerApi, _untrustedClaimsHandler);
        }
    }

    public class ClientIdleLogicFactory
    {
        private readonly Boolean _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogicFactory(Boolean isService, ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        /// <summary>
        /// In service mode a NullClientIdleLogic is returned; otherwise a ClientIdleLogic uses the
        /// controller API and system information. For example, a factory built with isService true
        /// returns the null variant on every call.
        /// </summary>
        [MustUseReturnValue]
        public IClientIdleLogic Create()
        {
            return _isService ? (IClientIdleLogic)new NullClientIdleLogic() : new ClientIdleLogic(_controllerApi, _systemInformationProvider);
        }
    }
}
