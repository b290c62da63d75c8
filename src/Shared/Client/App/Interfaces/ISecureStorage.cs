using Shared.Client.Tokens;
using System.Collections.Generic;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void StoreCredentials(Credentials credentials);
        Credentials FetchCredentials();
        void RemoveCredentials();

        List<SecureCertificate> FetchAuthenticationCertificates();

        void StoreOnBoardingCookie(string key, string value);
        string FetchOnBoardingCookie(string key);

        /// <summary>
        /// Stores certificate
        /// </summary>
        /// <param name="hostname">key (hostname of the controller)</param>
        /// <param name="base64EncodedCaCertificate">certificate</param>
        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
        /// <summary>
        /// Fetches the certificate for the hostname
        /// </summary>
        /// <param name="hostname">hostname to fetch</param>
        /// <returns>Null if there is no certificate for the hostname</returns>
        string FetchCaCertificate(string hostname);

        /// <summary>
        /// Checks if the certificate is writable in storage, since some storages like Windows keychain does not allow really short keys
        /// </summary>
        /// <param name="base64EncodedCertificate"></param>
        /// <returns></returns>
        bool VerifyCertificate(string base64EncodedCertificate);
        
        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
        string FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);

        string GetSpaConfig();
        void ClearSpaConfig();

        List<string> FetchProfileIds();
        void StoreProfile(string id, string data);
        string LoadProfile(string id);
        void RemoveProfile(string id);        
        void Wipe();
    }
}
