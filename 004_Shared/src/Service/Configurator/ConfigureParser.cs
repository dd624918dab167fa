/*
 * Applies, reports and clears the service's stored configuration through an IConfiguratorManager,
 * which holds all the state. ParseConfigureParams turns an incoming contract into settings and
 * runs one parse step per setting. Each step writes to the manager and yields a success or failure
 * result, or null when its input is absent. GetConfig reads the manager back as one status entry
 * per setting, and RemoveConfig deletes the stored values. The trusted CA certificate is keyed by
 * the controller URL's host name, so it can only be set or reported when a usable controller URL
 * exists.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        /// <summary>
        /// Only store of configuration state; every parse, report and removal reads or writes
        /// through it.
        /// </summary>
        private readonly IConfiguratorManager _configuratorManager;

        /// <summary>
        /// These identifiers fill ConfigurationInformationContract.Identifier, serialized as
        /// "type", so a client can tell the status entries apart.
        /// </summary>
        public const string ControllerUrlIdentifier = "controllerurl";
        public const string TrustedCertificateIdentifier = "trustedcertificatepath";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        public ConfigureParser(IConfiguratorManager configuratorManager)
        {
            _configuratorManager = configuratorManager;
        }

        /// <summary>
        /// Steps run in list order: credentials, controller URL, provider, trusted certificate,
        /// authentication certificate. A failing step does not stop the later ones. Each step's
        /// result is independent, so a caller can get a mix of successes and failures.
        /// </summary>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            // The settings come from ConfiguratorParams, built from the contract and the manager.
            // Only ParseControllerUrl reads the contract directly.
            var configuratorParams = ConfiguratorParams.ParseFromContract(_configuratorManager, configurationContract);

            var results = new List<ParseResultContract>
            {
                ParseCredentials(configuratorParams.Username, configuratorParams.Password),
                ParseControllerUrl(configurationContract.ControllerUrl),
                ParseProvider(configuratorParams.ProviderName),
                ParseTrustedCertificatePath(configuratorParams.TrustedCaPath, configuratorParams.ControllerUrl),
                ParseAuthenticationCertificate(configuratorParams.AuthenticationCertificatePath, configuratorParams.AuthenticationCertificatePassword)
            };

            // Steps whose parameter was absent return null. Dropping them leaves results only for
            // the settings the caller supplied, and an empty list when nothing was supplied.
            results.RemoveAll(contract => contract == null);

            return results;
        }

        /// <summary>
        /// Clears the controller URL, provider, credentials, CA certificate and authentication
        /// certificate name. It reports success without checking what the manager did.
        /// </summary>
        public GenericContract RemoveConfig()
        {
            // The CA certificate is removed by the host name taken from the stored controller URL.
            // That is why it is read before RemoveControllerUrl runs.
            var hostname = GetHostname(_configuratorManager.ServiceControllerUrl);

            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveProvider();
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveCaCert(hostname);
            _configuratorManager.RemoveAuthenticationCertificateName();

            return new GenericContract {Success = true};
        }

        /// <summary>
        /// Pass true to leave out the credentials and authentication certificate entries. Then only
        /// the controller URL, trusted certificate and provider entries are returned, in that
        /// order.
        /// </summary>
        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            var configResponses = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetTrustedCertResponse(_configuratorManager.ServiceControllerUrl),
                GetProviderResponse()
            };

            if (!ignoreAuthenticationParameters)
            {
                configResponses.Add(GetCredentialsResponse());
                configResponses.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract {Configs = configResponses};
        }

        /// <summary>
        /// Reports only the host name of the stored URL, not the full URL, both in the message and
        /// in Value.
        /// </summary>
        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var response = new ConfigurationInformationContract
            {
                Identifier = ControllerUrlIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };
            var hostname = GetHostname(_configuratorManager.ServiceControllerUrl);

            // A missing URL, or one the formatter cannot turn into a URI, counts as not
            // configured.
            if (string.IsNullOrEmpty(hostname))
            {
                return response;
            }

            response.Configured = true;
            response.Response = $"Controller URL set to '{hostname}'";
            response.Value = hostname;

            return response;
        }

        /// <summary>
        /// Value is never set here, so it stays an empty string even when a certificate is found;
        /// only Configured and Response differ.
        /// </summary>
        private ConfigurationInformationContract GetTrustedCertResponse(string storedControllerUrl)
        {
            var noTrustedCertResponse = new ConfigurationInformationContract
            {
                Identifier = TrustedCertificateIdentifier,
                Configured = false,
                Response = "Trusted CA certificate is not configured"
            };

            // No stored URL means there is no host name to look the certificate up by.
            if (string.IsNullOrEmpty(storedControllerUrl))
            {
                return noTrustedCertResponse;
            }

            var hostname = GetHostname(storedControllerUrl);

            if (string.IsNullOrEmpty(hostname))
            {
                return noTrustedCertResponse;
            }

            var trustedCaCert = _configuratorManager.GetCaCert(hostname);

            // The message names the host, so a client can see that a URL exists but no certificate
            // is stored for it.
            if (string.IsNullOrEmpty(trustedCaCert))
            {
                noTrustedCertResponse.Response = $"Trusted CA certificate is not configured for controller URL '{hostname}'";
                return noTrustedCertResponse;
            }

            return
                new ConfigurationInformationContract
                {
                    Identifier = TrustedCertificateIdentifier,
                    Configured = true,
                    Response = $"Trusted CA certificate is configured for controller URL '{hostname}'"
                };
        }

        public ConfigurationInformationContract GetProviderResponse()
        {
            var response = new ConfigurationInformationContract
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };
            var provider = _configuratorManager.ServiceProvider;

            if (string.IsNullOrEmpty(provider))
            {
                return response;
            }

            response.Configured = true;
            response.Response = $"Identity provider is set to '{provider}'";
            response.Value = provider;

            return response;
        }

        /// <summary>
        /// Configured is true only when both parts are present. Username "u" with no password gives
        /// false with "Username is set to 'u' but no password exists". A password alone falls
        /// through to the last message.
        /// </summary>
        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var response = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false
            };
            var credentials = _configuratorManager.GetCredentials();

            // A null credentials object and one with both fields empty give the same answer.
            if (credentials == null || (string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password)))
            {
                response.Response = "Neither username nor password is configured";
                return response;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                response.Configured = true;
                response.Response = $"Username is set to '{credentials.Username}' and password exists";
                return response;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                response.Response = $"Username is set to '{credentials.Username}' but no password exists";
                return response;
            }

            response.Response = "Password exists but no username is configured";
            return response;
        }

        /// <summary>
        /// The name alone is not enough: the manager must also return a certificate for that name.
        /// </summary>
        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var response = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured"
            };
            var certificateName = _configuratorManager.ServiceAuthenticationCertificateName;

            if (!string.IsNullOrEmpty(certificateName) && _configuratorManager.GetAuthenticationCert(certificateName) != null)
            {
                response.Configured = true;
                response.Response = $"Authentication certificate with name '{certificateName}' is configured";
            }

            return response;
        }

        /// <summary>
        /// Empty input is treated as "not requested" and returns null. Exactly one missing part is
        /// a failure, and nothing is stored.
        /// </summary>
        private ParseResultContract ParseCredentials(string username, string password)
        {
            var missingUsername = string.IsNullOrEmpty(username);
            var missingPassword = string.IsNullOrEmpty(password);

            if (missingUsername && missingPassword)
            {
                Log.Debug("Username and password missing");
                return null;
            }

            if (missingUsername || missingPassword)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = "Both username and password parameter are required to set credentials"
                };
            }

            var credentials = new Credentials(username, password);
            _configuratorManager.StoreCredentials(credentials);

            return new ParseResultContract
            {
                Success = true,
                Response = $"Credentials for username '{username}' set"
            };
        }

        /// <summary>
        /// Stores the URL exactly as given, without checking that a host name can be taken from it.
        /// The trusted certificate step checks the host name later.
        /// </summary>
        private ParseResultContract ParseControllerUrl(string controllerUrl)
        {
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }

            _configuratorManager.ServiceControllerUrl = controllerUrl;

            return new ParseResultContract
            {
                Success = true,
                Response = $"Controller URL set to '{controllerUrl}'"
            };
        }

        private ParseResultContract ParseProvider(string provider)
        {
            if (string.IsNullOrEmpty(provider))
            {
                Log.Debug("Identity provider missing");
                return null;
            }

            _configuratorManager.ServiceProvider = provider;

            return new ParseResultContract
            {
                Success = true,
                Response = $"Identity provider set to '{provider}'"
            };
        }

        /// <summary>
        /// Checks run in order: path given, then a host name from the controller URL, then the file
        /// exists. A failure at any check stores nothing. The controller URL comes from
        /// ConfiguratorParams, so it may differ from the one just stored.
        /// </summary>
        private ParseResultContract ParseTrustedCertificatePath(string certificatePath, string controllerUrl)
        {
            if (string.IsNullOrEmpty(certificatePath))
            {
                Log.Debug("Certificate path missing");
                return null;
            }

            var hostname = GetHostname(controllerUrl);
            if (string.IsNullOrEmpty(hostname))
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = "A valid Controller URL is required before configuring trusted certificate"
                };
            }

            if (!File.Exists(certificatePath))
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{certificatePath}'"
                };
            }

            try
            {
                // Any read or parse error lands in the catch below and is reported as a failure
                // result, not thrown.
                var certificate = X509Certificate.CreateFromCertFile(certificatePath);
                var cert2 = new X509Certificate2(certificate);
                // RawData is the certificate's DER encoding, stored as base64 under the host name
                // that GetTrustedCertResponse and RemoveConfig later look up.
                var bytes = cert2.RawData;
                var base64 = Convert.ToBase64String(bytes);
                _configuratorManager.StoreCaCert(hostname, base64);

                return new ParseResultContract
                {
                    Success = true,
                    Response = $"CA certificate for URL '{hostname}' set"
                };
            }
            catch (Exception e)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Unable to set CA certificate, reason: '{e.Message}'"
                };
            }
        }

        /// <summary>
        /// Returns null when the formatter gives no URI. Otherwise Uri.Host drops the scheme, port
        /// and path and keeps only the host name.
        /// </summary>
        private static string GetHostname(string controllerUrl)
        {
            var uri = UrlFormatter.NormalizedControllerUrl(controllerUrl);

            if (uri == null)
            {
                return null;
            }

            return uri.Host;
        }

        /// <summary>
        /// On success the manager's returned name becomes ServiceAuthenticationCertificateName,
        /// which GetAuthenticationCertificateResponse later reads.
        /// </summary>
        private ParseResultContract ParseAuthenticationCertificate(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            if (string.IsNullOrEmpty(authenticationCertificatePath))
            {
                Log.Debug("Authentication certificate path missing");
                return null;
            }

            if (!File.Exists(authenticationCertificatePath))
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = $"Could not locate certificate for path '{authenticationCertificatePath}'"
                };
            }

            try
            {
                // The password is passed on unchecked and may be empty.
                var configurationName = _configuratorManager.StoreAuthenticationCert(authenticationCertificatePath, authenticationCertificatePassword);
                _configuratorManager.ServiceAuthenticationCertificateName = configurationName;

                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Authentication certificate set to '{configurationName}'"
                };
            }
            catch (CryptographicException exception)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = exception.Message
                };
            }
        }
    }
}
