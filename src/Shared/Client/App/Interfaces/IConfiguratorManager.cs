using Shared.Client.Tokens;
using System;
using System.Collections.Generic;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();

        /// <returns>The URL string the controller is currently using, can be null</returns>
        Uri ControllerUrl { get; set; }

        /// <returns>
        /// Returns the current provider name, null if the controller hasn't been set yet
        /// </returns>
        string ProviderName { get; }

        bool UseLocalComputerCertificateStore { set; }

        string PreferredAuthenticationCertificateName { get; set; }
        
        /// <summary>
        /// Removes all profiles from storage
        /// </summary>
        void RemoveProfiles();

        /// <summary>
        /// Removes the controller URL from storage.  After calling this method, <see cref="ControllerUrl"/> will be <see langword="null"/>.
        /// </summary>
        void RemoveControllerUrl();

        /// <summary>
        /// Removes the provider name from storage. After calling this method, <see cref="ProviderName"/> will be <see langword="null"/>.
        /// </summary>
        void RemoveProvider();

        void RemoveCredentials();

        void RemoveCaCert(string hostname);

        void RemoveAuthenticationCertificateName();

        void StoreCredentials(Credentials credentials);

        /// <summary>
        /// Stores authentication certificate
        /// </summary>
        /// <param name="authenticationCertificatePath">path to certificate (pks12 file)</param>
        /// <param name="authenticationCertificatePassword">password for the certificate</param>
        /// <returns>returns distinguished name of the certificate</returns>
        string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword);

        Credentials GetCredentials();

        SecureCertificate GetAuthenticationCert();

        List<SecureCertificate> GetLocalComputerCertificates();
    }
}
