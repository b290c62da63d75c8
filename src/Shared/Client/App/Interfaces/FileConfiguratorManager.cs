/*
 * Gives the configurator its view of the client's stored setup by passing each call on to a shared
 * FileSettingsManager and FileSecureStorage, so every change lands in settings.json or secure.json
 * at once. Settings hold the controller URL, the selected provider and the preferred certificate
 * name. Secure storage holds profiles, CA certificates, the configurator's credentials and
 * imported authentication certificates. ProviderName and RemoveProvider both split the controller
 * URL with UrlFormatter.NormalizedControllerUrl: one reads its config part, the other writes the
 * URL back without it. Call ReloadConfiguration before reading when the files may have been
 * changed outside this process.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;
using Shared.Client.Url;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// What the configurator sets, kept in the same files as the settings and the secure storage; its credentials
    /// are kept apart from the ones a user sign-in remembers (a logout removes those).
    /// </summary>
    public class FileConfiguratorManager : IConfiguratorManager
    {
        /// <summary>
        /// Both stores are passed in rather than created here, so these instances, with their
        /// in-memory copies, are shared with anyone else holding them.
        /// </summary>
        private readonly FileSettingsManager _settings;
        private readonly FileSecureStorage _secureStorage;

        public FileConfiguratorManager(FileSettingsManager settings, FileSecureStorage secureStorage)
        {
            _settings = settings;
            _secureStorage = secureStorage;
        }

        /// <summary>
        /// Replaces both in-memory copies with the files' current contents; values this process set
        /// were already saved on each write, so nothing of them is lost.
        /// </summary>
        public void ReloadConfiguration()
        {
            _settings.Reload();
            _secureStorage.Reload();
        }

        public Uri ControllerUrl
        {
            get => _settings.ControllerUrl;
            set => _settings.ControllerUrl = value;
        }

        /// <summary>
        /// The identity provider named in the config of the controller URL.
        /// </summary>
        public string ProviderName
        {
            get
            {
                var controllerUrl = _settings.ControllerUrl;
                if (controllerUrl == null)
                {
                    return null;
                }

                // Only the out config part is used here and the returned normalized URL is
                // dropped; with no config, or when ParseUrlConfig yields null, the provider name
                // is null.
                UrlFormatter.NormalizedControllerUrl(controllerUrl.ToString(), out var urlConfig);
                return string.IsNullOrEmpty(urlConfig) ? null : UrlFormatter.ParseUrlConfig(urlConfig)?.IdentityProviderName;
            }
        }

        /// <summary>
        /// Write-only: the configurator sets this flag but reads nothing back through this class.
        /// </summary>
        public bool UseLocalComputerCertificateStore
        {
            set => _settings.UseLocalComputerCertificateStore = value;
        }

        public string PreferredAuthenticationCertificateName
        {
            get => _settings.PreferredAuthenticationCertificateName;
            set => _settings.PreferredAuthenticationCertificateName = value;
        }

        public void RemoveProfiles()
        {
            // FetchProfileIds returns a new list, so removing profiles inside the loop does not
            // alter the collection being enumerated.
            foreach (var id in _secureStorage.FetchProfileIds())
            {
                _secureStorage.RemoveProfile(id);
            }

            // The profile chosen in settings is cleared too, so no setting names a profile that
            // was just removed.
            _settings.Profile = null;
        }

        public void RemoveControllerUrl()
        {
            _settings.ControllerUrl = null;
        }

        /// <summary>
        /// Drops the stored provider and the config (which names the provider) from the controller URL.
        /// </summary>
        public void RemoveProvider()
        {
            _settings.SelectedProvider = null;
            var controllerUrl = _settings.ControllerUrl;
            if (controllerUrl != null)
            {
                _settings.ControllerUrl = UrlFormatter.NormalizedControllerUrl(controllerUrl.ToString());
            }
        }

        public void RemoveCredentials()
        {
            // Storing null clears only the configurator's slot; the credentials a user sign-in
            // remembered stay in secure.json.
            _secureStorage.StoreConfiguratorCredentials(null);
        }

        public void RemoveCaCert(string hostname)
        {
            // A null or empty hostname is ignored rather than passed to the storage.
            if (!string.IsNullOrEmpty(hostname))
            {
                _secureStorage.RemoveCaCertificates(hostname);
            }
        }

        public void RemoveAuthenticationCertificateName()
        {
            _settings.PreferredAuthenticationCertificateName = null;
        }

        public void StoreCredentials(Credentials credentials)
        {
            _secureStorage.StoreConfiguratorCredentials(credentials);
        }

        public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
        {
            // Returns whatever the certificate store's import yields for this file and password.
            return _secureStorage.CertificateStore.Import(authenticationCertificatePath, authenticationCertificatePassword);
        }

        /// <returns>the configured credentials; empty ones when none are configured</returns>
        public Credentials GetCredentials()
        {
            // Never returns null, so callers can read Username and Password without a check.
            return _secureStorage.FetchConfiguratorCredentials() ?? new Credentials();
        }

        public SecureCertificate GetAuthenticationCert()
        {
            var name = _settings.PreferredAuthenticationCertificateName;
            // No preferred name gives null; otherwise the first certificate whose Name equals it
            // exactly, or null when none does, since List.Find returns the default.
            return string.IsNullOrEmpty(name) ? null : GetLocalComputerCertificates().Find(certificate => certificate.Name == name);
        }

        public List<SecureCertificate> GetLocalComputerCertificates()
        {
            return _secureStorage.CertificateStore.FetchCertificates();
        }
    }
}
