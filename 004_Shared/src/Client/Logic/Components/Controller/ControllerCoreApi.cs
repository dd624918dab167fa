using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service.AppConnection;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    // The Controller's REST API, shared with the stand-in stubs/controller/controller.py. JSON in and
    // out. C: sent with "Authorization: Bearer <claims token>". After R1 every call goes over the
    // connection that Initialize opened, validated against the stored CA, with the header
    // "Accept: application/vnd.evsatix.client-v<apiVersion>+json".
    //
    // R1   GET  /api/certificate/ca             (no CA trusted yet)  -> {certificate: base64 DER}
    // R1b  GET  /api/status                     (Initialize; 406: API version unknown) -> {apiVersion}
    // R2   GET  /api/identity-providers         -> [{id, name, displayName, type: Credentials|Certificate|Saml, default}]
    // R3   GET  /api/identity-providers?name=N  -> {id, name, displayName, type, default}; 404: none
    // R3'  GET  /api/identity-providers/{id}    -> as R3
    // R4   POST /api/authentication             {providerName, deviceId, onBoardingCookie, claimsToken, username, password
    //                                           | signedData{data, signature, certificate} | samlResponse}
    //        -> {claimsToken, onDemandClaims[{claimName, command, parameters}], deviceScripts[{name, checksum}], dnsServers,
    //            dnsSearchDomains, blockLocalDnsRequests, fipsEnabled, inactivityTimeoutMinutes, onBoardingCookie,
    //            passwordWarning{message, expires}}
    //        401 {message}; 303 + Location (SAML); 412 {otpRequired, otpMessage, message}
    // R5   POST /api/authorization         C    {untrustedClaimsToken}
    //        -> {entitlementTokens[], ringfenceRules[{name, actions[{action, direction, protocol, hosts, ports, types}]}],
    //            uiInfos[{siteName, connectedGateway, entitlements}], messageOfTheDay, clientUpdateUrl, tamperProofing}
    //        402 {message}: licence limit reached
    // R6   POST /api/certificate/sign      C    {publicKey: PEM} -> {certificate: PEM}
    // R7   POST /api/authentication/onboarding/otp/initialize   as R4
    //        -> {type: Secret|RadiusChallenge|Push|Fido2|AlreadySeeded, secret, barcode, otpAuthUrl, responseMessage,
    //            state, timeout, sendPassword, challenge, isRegistrationFlow}
    // R8   POST /api/authentication/onboarding/otp              as R4 + {otp, state, timeout} -> as R4; 401 {message}
    // R9   POST /api/authentication/refresh C   -> {claimsToken}; 404: not supported
    // R10  GET  /api/certificate/ca/next    C   -> {certificate: base64 DER}; 404: none
    // R11  POST /api/authentication/otp/initialize C  {providerId, userPassword} -> as R7
    // R12  POST /api/authentication/otp     C   {claimSuffix, providerId, otp, state, timeout, push, fido2} -> {claimsToken};
    //        401 {message}
    // R13  POST /api/device-scripts         C   {names[]} -> [{name, content: base64}]
    // R14  POST /api/authentication/password C  {claimSuffix, providerId, password | samlToken | signedData} -> {claimsToken}

    /// <summary>
    /// The client of the Controller's REST API (table above). Failures arrive as HttpException
    /// kinds, IOException, or CertificateInvalidException when the controller's certificate does
    /// not chain to the trusted CA.
    /// </summary>
    public class ControllerCoreApi : ICaCertificateFetcher, IVpnCertificateFetcher
    {
        private const int DefaultApiVersion = 4;

        private readonly MultiFetcherEndpoint _endpoint;
        private readonly object _lock = new object();
        private IRestFetcher _fetcher;

        /// <summary>
        /// timeout: seconds allowed to open a connection to the controller.
        /// </summary>
        public ControllerCoreApi(int timeout)
        {
            _endpoint = new MultiFetcherEndpoint(timeout);
        }

        public bool IsInitialized
        {
            get
            {
                lock (_lock)
                {
                    return _fetcher != null;
                }
            }
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            ReinitializeFetcher(controllerUrl, DefaultApiVersion, caCertificate);
        }

        /// <summary>
        /// Opens the connection trusting only caCertificate and checks that the controller speaks
        /// apiVersion (ApiVersionIncompatibleException otherwise).
        /// </summary>
        public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
        {
            CleanUp();
            if (string.IsNullOrEmpty(caCertificate))
            {
                throw new CertificateInvalidException($"No CA certificate is trusted for '{controllerUrl.Url.Host}'.");
            }

            var fetcher = _endpoint.GetFetcher(controllerUrl, caCertificate,
                new HttpAcceptHeader($"application/vnd.evsatix.client-v{apiVersion}+json"));
            try
            {
                fetcher.Fetch<object, object>("get:/api/status", null);
            }
            catch (Exception e)
            {
                fetcher.Dispose();
                if (e is HttpNotAcceptableException)
                {
                    throw new ApiVersionIncompatibleException(e.Message, e);
                }

                throw;
            }

            lock (_lock)
            {
                _fetcher = fetcher;
            }
        }

        public void CleanUp()
        {
            lock (_lock)
            {
                _fetcher?.Dispose();
                _fetcher = null;
            }
        }

        /// <summary>
        /// R1, before the CA is trusted: the controller's certificate is not checked.
        /// </summary>
        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            using (var fetcher = _endpoint.GetFetcher(controllerUrl, null))
            {
                return fetcher.Fetch<CertificateContract, object>("get:/api/certificate/ca", null)?.Certificate;
            }
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            return Fetch<CertificateContract>("get:/api/certificate/ca/next", null, claimsToken)?.Certificate;
        }

        /// <summary>
        /// Initializes first when no connection is open. Providers of kinds this client does not
        /// know are left out.
        /// </summary>
        public List<IdentityProvider> RetrieveProviderNames(ControllerUrl controllerUrl, string caCertificate)
        {
            if (!IsInitialized)
            {
                Initialize(controllerUrl, caCertificate);
            }

            var providers = Fetch<List<IdentityProviderContract>>("get:/api/identity-providers", null);
            return (providers ?? new List<IdentityProviderContract>()).Select(ToIdentityProvider)
                .Where(provider => provider != null).ToList();
        }

        public IdentityProvider GetIdentityProviderByName(string name)
        {
            return FetchIdentityProvider("get:/api/identity-providers?name=" + Uri.EscapeDataString(name));
        }

        public IdentityProvider GetIdentityProviderById(Guid id)
        {
            return FetchIdentityProvider("get:/api/identity-providers/" + id);
        }

        public AuthenticationResponse GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo,
            ClaimsToken claimsToken, string onBoardingCookie)
        {
            var request = FillAuthenticationRequest(new AuthenticationRequestContract(), provider, deviceInfo);
            request.OnBoardingCookie = onBoardingCookie;
            request.ClaimsToken = claimsToken?.Token;
            return ToAuthenticationResponse(Fetch<AuthenticationResponseContract>("post:/api/authentication", request));
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken)
        {
            var request = new AuthorizationRequestContract
            {
                UntrustedClaimsToken = untrustedClaimsToken == null ? null : TokenParser.CreateUntrustedClaimsToken(untrustedClaimsToken)
            };
            var response = Fetch<AuthorizationResponseContract>("post:/api/authorization", request, claimsToken) ??
                           new AuthorizationResponseContract();
            return new AuthorizationData
            {
                Tokens = (response.EntitlementTokens ?? new List<string>()).Select(token => new EntitlementToken(token)).ToList(),
                UiInfos = response.UiInfos ?? new List<LiveEntitlementsInfo>(),
                RingfenceRules = response.RingfenceRules ?? new List<RingfenceRuleContract>(),
                MessageOfTheDay = response.MessageOfTheDay,
                ClientUpdateUrl = response.ClientUpdateUrl,
                TamperProofing = response.TamperProofing
            };
        }

        /// <summary>
        /// R6: the signed certificate as PEM, or null when the controller signed nothing.
        /// </summary>
        public string SignVpnCertificate(ClaimsToken claimsToken, string rsaPublicKey)
        {
            var request = new VpnCertificateRequestContract { PublicKey = rsaPublicKey };
            return Fetch<CertificateContract>("post:/api/certificate/sign", request, claimsToken)?.Certificate;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            var request = FillAuthenticationRequest(new AuthenticationRequestContract(), provider, deviceInfo);
            return ToSeed(Fetch<OtpInitializationResponseContract>("post:/api/authentication/onboarding/otp/initialize", request));
        }

        /// <summary>
        /// The answer may take up to timeout seconds more (push, RADIUS).
        /// </summary>
        public AuthenticationResponse OnBoardWithOtp(IdentityProvider provider, DeviceInfo deviceInfo, string otp, string state,
            int timeout)
        {
            var request = FillAuthenticationRequest(new OnBoardingOtpRequestContract(), provider, deviceInfo);
            request.Otp = otp;
            request.State = state;
            request.Timeout = timeout;
            return ToAuthenticationResponse(
                Fetch<AuthenticationResponseContract>("post:/api/authentication/onboarding/otp", request, null, timeout));
        }

        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            return ToClaimsToken(Fetch<ClaimsTokenContract>("post:/api/authentication/refresh", null, claimsToken)) ??
                   throw new IOException("The controller sent no claims token.");
        }

        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            var request = new OtpInitializationRequestContract { ProviderId = providerId, UserPassword = password };
            return ToSeed(Fetch<OtpInitializationResponseContract>("post:/api/authentication/otp/initialize", request, claimsToken));
        }

        /// <summary>
        /// Null when the controller sent no claims token.
        /// </summary>
        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            var request = new OtpAuthenticationRequestContract
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                ProviderId = info.RemedyProperties?.ProviderId ?? Guid.Empty,
                Otp = info.Otp,
                State = info.State,
                Timeout = info.Timeout,
                Push = info.Push,
                Fido2 = info.FIDO2
            };
            return ToClaimsToken(Fetch<ClaimsTokenContract>("post:/api/authentication/otp", request, claimsToken, info.Timeout));
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> names)
        {
            var request = new DeviceScriptsRequestContract { Names = names.ToList() };
            return Fetch<List<DeviceScriptFileContract>>("post:/api/device-scripts", request, claimsToken) ??
                   new List<DeviceScriptFileContract>();
        }

        /// <summary>
        /// Null when the controller sent no claims token.
        /// </summary>
        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            var request = new EnterPasswordRequestContract
            {
                ClaimSuffix = info.RemedyProperties?.ClaimSuffix,
                ProviderId = info.RemedyProperties?.ProviderId ?? Guid.Empty,
                Password = info.Password,
                SamlToken = info.SamlToken,
                SignedData = info.SignedData
            };
            return ToClaimsToken(Fetch<ClaimsTokenContract>("post:/api/authentication/password", request, claimsToken));
        }

        /// <summary>
        /// Sends over the open connection; without one, IOException. A null claims token sends no
        /// Authorization header.
        /// </summary>
        private TResult Fetch<TResult>(string location, object request, ClaimsToken claimsToken = null, int extraTimeout = 0)
            where TResult : new()
        {
            var headers = claimsToken == null ? new object[0] : new object[] { new AuthorizationHeader(claimsToken.Token) };
            lock (_lock)
            {
                if (_fetcher == null)
                {
                    throw new IOException(DisplayMessages.ControllerConnectionError);
                }

                return _fetcher.Fetch<TResult, object>(location, request, headers, extraTimeout);
            }
        }

        private IdentityProvider FetchIdentityProvider(string location)
        {
            try
            {
                return ToIdentityProvider(Fetch<IdentityProviderContract>(location, null));
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        private static IdentityProvider ToIdentityProvider(IdentityProviderContract contract)
        {
            return contract == null
                ? null
                : IdentityProvider.Create(contract.Type, contract.Id, contract.Name, contract.DisplayName, contract.Default);
        }

        /// <summary>
        /// Adds the provider, the device and the provider's proof: credentials, a certificate
        /// signature (CryptographicException when it cannot sign) or the SAML response.
        /// </summary>
        private static T FillAuthenticationRequest<T>(T request, IdentityProvider provider, DeviceInfo deviceInfo)
            where T : AuthenticationRequestContract
        {
            request.ProviderName = provider.Name;
            request.DeviceId = deviceInfo?.DeviceId;
            switch (provider)
            {
                case CredentialProvider credentialProvider:
                    request.Username = credentialProvider.Credentials?.Username;
                    request.Password = credentialProvider.Credentials?.Password;
                    break;
                case CertificateProvider certificateProvider:
                    request.SignedData = certificateProvider.CreateSignedData();
                    break;
                case SamlProvider samlProvider:
                    request.SamlResponse = samlProvider.Token;
                    break;
            }

            return request;
        }

        /// <summary>
        /// Throws ArgumentException for an unreadable claims token, IOException for no answer.
        /// </summary>
        private static AuthenticationResponse ToAuthenticationResponse(AuthenticationResponseContract contract)
        {
            if (contract == null)
            {
                throw new IOException("The controller sent no sign-in result.");
            }

            return new AuthenticationResponse
            {
                ClaimsToken = new ClaimsToken(contract.ClaimsToken),
                OnDemandClaims = contract.OnDemandClaims ?? new List<OnDemandClaimContract>(),
                DeviceScriptChecksums = contract.DeviceScripts ?? new List<DeviceScriptChecksumContract>(),
                DnsServers = contract.DnsServers,
                DnsSearchDomains = contract.DnsSearchDomains,
                BlockLocalDnsRequests = contract.BlockLocalDnsRequests,
                FipsEnabled = contract.FipsEnabled,
                InactivityTimeoutMinutes = contract.InactivityTimeoutMinutes,
                OnBoardingCookie = contract.OnBoardingCookie,
                PasswordWarning = contract.PasswordWarning
            };
        }

        private static ClaimsToken ToClaimsToken(ClaimsTokenContract contract)
        {
            return string.IsNullOrEmpty(contract?.ClaimsToken) ? null : new ClaimsToken(contract.ClaimsToken);
        }

        private static IOtpSeed ToSeed(OtpInitializationResponseContract contract)
        {
            return (contract ?? new OtpInitializationResponseContract()).ToSeed();
        }

        /// <summary>
        /// RestFetcher turns each property into a header, so this has only the one.
        /// </summary>
        private class AuthorizationHeader
        {
            public AuthorizationHeader(string claimsToken)
            {
                Authorization = "Bearer " + claimsToken;
            }

            public string Authorization { get; }
        }
    }
}
