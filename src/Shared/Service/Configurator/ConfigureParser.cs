/*
 * Applies, removes and reports the client's stored configuration. ParseConfigureParams runs a
 * fixed sequence of steps: credentials, controller URL, identity provider, authentication
 * certificate file and local computer certificate. Each step writes through the
 * IConfiguratorManager and returns a result, or null when its input was not given. RemoveConfig
 * clears the stored pieces through the manager. GetConfig and its Get*Response helpers describe
 * what is set, reading the controller URL and provider from the Setup's selected profile and the
 * rest from the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Log = Shared.Debug.Log;

namespace Shared.Service.Configurator
{
    public class ConfigureParser
    {
        private readonly IConfiguratorManager _configuratorManager;
        private readonly Setup _setup;

        /// <summary>
        /// These identifier values are the "type" strings that clients see on each entry returned
        /// by GetConfig.
        /// </summary>
        public const string ControllerUrlIdentifier = "controllerurl";
        public const string ProviderIdentifier = "identityprovider";
        public const string CredentialsIdentifier = "credentials";
        public const string AuthenticationCertificateIdentifier = "authenticationcertificatepath";

        public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
        {
            _configuratorManager = configuratorManager;
            _setup = setup;
        }

        /// <summary>
        /// The list initializer runs the steps in order, so side effects happen credentials first.
        /// The controller URL step must come before the identity provider step, because its out
        /// value feeds it. Steps whose input was absent return null and are removed, so an empty
        /// contract yields an empty list, and a step that reports failure does not stop the later
        /// ones.
        /// </summary>
        public List<ParseResultContract> ParseConfigureParams(ConfigurationContract configurationContract)
        {
            var @params = ConfiguratorParams.ParseFromContract(configurationContract, _setup.SelectedProfile?.ControllerUrl?.Url.ToString());
            var results = new List<ParseResultContract>
            {
                ParseCredentials(@params.Username, @params.Password),
                ParseControllerUrl(@params.ControllerUrl, out var identityProviderName),
                IdentityProviderName(identityProviderName),
                ParseAuthenticationCertificate(@params.AuthenticationCertificatePath, @params.AuthenticationCertificatePassword),
                ParseLocalComputerCertificate(@params.LocalComputerCertificateName)
            };
            results.RemoveAll(result => result == null);
            return results;
        }

        public GenericContract RemoveConfig()
        {
            // The host is read before any removal runs, so the CA certificate removal gets the
            // host of the configuration that was in place at the start. It is null when no profile
            // or URL is selected.
            var host = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            _configuratorManager.RemoveProfiles();
            _configuratorManager.RemoveProvider();
            _configuratorManager.RemoveControllerUrl();
            _configuratorManager.RemoveCaCert(host);
            _configuratorManager.RemoveCredentials();
            _configuratorManager.RemoveAuthenticationCertificateName();
            // Success is set unconditionally; this method has no path that reports false.
            return new GenericContract {Success = true};
        }

        public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
        {
            var configs = new List<ConfigurationInformationContract>
            {
                GetControllerUrlResponse(),
                GetProviderResponse()
            };

            if (!ignoreAuthenticationParameters)
            {
                configs.Add(GetCredentialsResponse());
                configs.Add(GetAuthenticationCertificateResponse());
            }

            return new StoredConfigurationContract {Configs = configs};
        }

        public ConfigurationInformationContract GetControllerUrlResponse()
        {
            var configurationInformationContract = new ConfigurationInformationContract
            {
                Identifier = ControllerUrlIdentifier,
                Configured = false,
                Response = "Controller URL is not configured"
            };

            var host = _setup.SelectedProfile?.ControllerUrl?.Url.Host;
            if (string.IsNullOrEmpty(host))
            {
                return configurationInformationContract;
            }

            configurationInformationContract.Configured = true;
            configurationInformationContract.Response = $"Controller URL is set to '{host}'";
            configurationInformationContract.Value = host;
            return configurationInformationContract;
        }

        /// <summary>
        /// Reads the provider name from the selected profile, not from the manager. A missing
        /// profile, provider or name all leave the default "not configured" entry.
        /// </summary>
        public ConfigurationInformationContract GetProviderResponse()
        {
            var configurationInformationContract = new ConfigurationInformationContract
            {
                Identifier = ProviderIdentifier,
                Configured = false,
                Response = "Identity provider is not configured"
            };
            var providerName = _setup.SelectedProfile?.IdentityProvider?.Name;
            if (string.IsNullOrEmpty(providerName))
            {
                return configurationInformationContract;
            }

            configurationInformationContract.Configured = true;
            configurationInformationContract.Response = $"Identity provider is set to '{providerName}'";
            configurationInformationContract.Value = providerName;
            return configurationInformationContract;
        }

        /// <summary>
        /// Handles four cases of the stored pair. Neither set and only a username both leave
        /// Configured false with an explanatory message. Both set marks it configured. Only a
        /// password falls through with Configured false and the empty default Response.
        /// </summary>
        private ConfigurationInformationContract GetCredentialsResponse()
        {
            var configurationInformationContract = new ConfigurationInformationContract
            {
                Identifier = CredentialsIdentifier,
                Configured = false
            };

            var credentials = _configuratorManager.GetCredentials();
            if (credentials == null || (string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password)))
            {
                configurationInformationContract.Response = "Neither username nor password is configured";
                return configurationInformationContract;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && !string.IsNullOrEmpty(credentials.Password))
            {
                configurationInformationContract.Configured = true;
                // Only the username is echoed back; the password is reported as present without
                // showing its value.
                configurationInformationContract.Response = $"Username is set to '{credentials.Username}' and password exists";
                return configurationInformationContract;
            }

            if (!string.IsNullOrEmpty(credentials.Username) && string.IsNullOrEmpty(credentials.Password))
            {
                configurationInformationContract.Response = $"Username is set to '{credentials.Username}' but no password exists";
                return configurationInformationContract;
            }

            return configurationInformationContract;
        }

        /// <summary>
        /// Configured requires both a preferred name and a certificate that the manager actually
        /// returns. A stored name with no retrievable certificate is therefore reported as not
        /// configured.
        /// </summary>
        private ConfigurationInformationContract GetAuthenticationCertificateResponse()
        {
            var configurationInformationContract = new ConfigurationInformationContract
            {
                Identifier = AuthenticationCertificateIdentifier,
                Configured = false,
                Response = "Authentication certificate is not configured",
            };

            var authenticationCertificateName = _configuratorManager.PreferredAuthenticationCertificateName;
            if (string.IsNullOrEmpty(authenticationCertificateName) || _configuratorManager.GetAuthenticationCert() == null)
            {
                return configurationInformationContract;
            }

            configurationInformationContract.Configured = true;
            configurationInformationContract.Value = authenticationCertificateName;
            configurationInformationContract.Response = $"Authentication certificate with name '{authenticationCertificateName}' is configured";
            return configurationInformationContract;
        }

        /// <summary>
        /// If both values are missing, the caller did not ask to set credentials, so null drops
        /// this step from the results. If exactly one is missing, that is an error and nothing is
        /// stored.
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
        /// The out value is cleared first so that every return path leaves it defined; it gets a
        /// value only after validation succeeds.
        /// </summary>
        private ParseResultContract ParseControllerUrl(string controllerUrl, out string identityProviderName)
        {
            identityProviderName = null;
            if (string.IsNullOrEmpty(controllerUrl))
            {
                Log.Debug("Controller URL missing");
                return null;
            }

            try
            {
                // Validation runs before anything is changed, so a UrlException leaves the
                // existing profiles and URL as they were.
                var uri = UrlFormatter.ValidateControllerUrl(controllerUrl, out UrlConfigContract urlConfig);
                // Any URL that passes validation drops the stored profiles, even when it equals
                // the current one.
                _configuratorManager.RemoveProfiles();
                identityProviderName = urlConfig.IdentityProviderName;
                // The stored Uri is built from the raw input string, while the reported host comes
                // from the validated uri.
                _configuratorManager.ControllerUrl = new Uri(controllerUrl);
                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Controller URL is set to '{uri.Host}'"
                };
            }
            catch (UrlException e)
            {
                return new ParseResultContract
                {
                    Success = false,
                    Response = e.Message
                };
            }
        }

        /// <summary>
        /// Only reports the name; nothing is stored here. The name comes from the controller URL's
        /// validation result.
        /// </summary>
        private ParseResultContract IdentityProviderName(string identityProviderName)
        {
            if (string.IsNullOrEmpty(identityProviderName))
            {
                Log.Debug("Identity Provider Name missing");
                return null;
            }

            return new ParseResultContract
            {
                Success = true,
                Response = $"Identity Provider is set to '{identityProviderName}'"
            };
        }

        /// <summary>
        /// The file's existence is checked first, so a bad path gets its own failure message naming
        /// that path.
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
                // The store call returns the certificate name. Saving that name as preferred and
                // switching off the local computer store makes this file certificate the one to
                // use.
                var name = _configuratorManager.StoreAuthenticationCert(authenticationCertificatePath, authenticationCertificatePassword);
                _configuratorManager.PreferredAuthenticationCertificateName = name;
                _configuratorManager.UseLocalComputerCertificateStore = false;
                return new ParseResultContract
                {
                    Success = true,
                    Response = $"Authentication certificate is set to '{name}'"
                };
            }
            catch (CryptographicException e)
            {
                // Cryptographic failures from storing the certificate are reported as a failed
                // result. Other exception types propagate to the caller of ParseConfigureParams.
                return new ParseResultContract
                {
                    Success = false,
                    Response = e.Message
                };
            }
            
        }

        /// <summary>
        /// This step runs after the certificate file step. If both are given and both succeed, this
        /// one's name and store flag are written last and so take effect.
        /// </summary>
        private ParseResultContract ParseLocalComputerCertificate(string localComputerCertificateName)
        {
            if (string.IsNullOrEmpty(localComputerCertificateName))
            {
                Log.Debug("Local Machine certificate name is missing");
                return null;
            }
            var localComputerCertificates = _configuratorManager.GetLocalComputerCertificates();
            // Matching uses exact, case-sensitive name equality.
            if (!localComputerCertificates.Exists((cert) => cert.Name == localComputerCertificateName))
            {
                // The message lists every available certificate, each in brackets and separated by
                // commas, for example "[a], [b]".
                return new ParseResultContract
                {
                    Success = false,
                    Response =
                        $"Authentication certificate '{localComputerCertificateName}' could not be found in local computer certificate store. Certificates available for authentication: {string.Join(", ", localComputerCertificates.Select((cert) => $"[{cert}]"))}"
                };
            }

            _configuratorManager.UseLocalComputerCertificateStore = true;
            _configuratorManager.PreferredAuthenticationCertificateName = localComputerCertificateName;
            return new ParseResultContract
            {
                Success = true,
                Response = $"Authentication certificate is set to '{localComputerCertificateName}' in local computer certificate store"
            };
        }
    }
}
