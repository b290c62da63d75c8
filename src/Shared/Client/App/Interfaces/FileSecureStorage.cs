/*
 * Keeps the client's secrets in one owner-only JSON file through JsonFileStore. It holds two
 * separate credential slots (user sign-in and configurator), on-boarding cookies, per-host current
 * and next CA certificates, client certificates by distinguished name, profile data and a SPA
 * config. Every Store or Remove rewrites the whole file inside the store's lock, and every Fetch
 * reads the in-memory copy, so reads see this process's last write without touching disk.
 * MigrateNextCaCertificate changes several maps in a single write, so the file never holds half a
 * rotation. Authentication certificates go to a FileCertificateStore over the same folder, and
 * Wipe clears both.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Secrets kept in 'secure.json' (mode 600) of the data folder, and the authentication certificates of a
    /// <see cref="FileCertificateStore"/> over the same folder.
    /// </summary>
    public class FileSecureStorage : ISecureStorage
    {
        /// <summary>
        /// The keyed maps live inside SecureFile, and all access goes through Read and Write, so
        /// the store's lock guards every change.
        /// </summary>
        private readonly JsonFileStore<SecureFile> _file;

        public FileCertificateStore CertificateStore { get; }

        public FileSecureStorage(string dataFolder)
        {
            // The folder must exist before secure.json is read or written and before the
            // certificate store uses it; CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(dataFolder);
            // True marks the file owner-only, so off Windows it is created with mode 600 on every
            // save.
            _file = new JsonFileStore<SecureFile>(Path.Combine(dataFolder, "secure.json"), true);
            CertificateStore = new FileCertificateStore(dataFolder);
        }

        public void StoreCredentials(Credentials credentials)
        {
            // Null credentials store a null entry, which clears the slot just as RemoveCredentials
            // does.
            _file.Write(s => s.Credentials = CredentialsEntry.From(credentials));
        }

        public Credentials FetchCredentials()
        {
            // Null when nothing is stored; otherwise a new Credentials is built from the entry on
            // each call.
            return _file.Read(s => s.Credentials?.ToCredentials());
        }

        public void RemoveCredentials()
        {
            _file.Write(s => s.Credentials = null);
        }

        /// <summary>
        /// The configurator's credentials, apart from the ones a user sign-in remembers.
        /// </summary>
        public void StoreConfiguratorCredentials(Credentials credentials)
        {
            _file.Write(s => s.ConfiguratorCredentials = CredentialsEntry.From(credentials));
        }

        public Credentials FetchConfiguratorCredentials()
        {
            return _file.Read(s => s.ConfiguratorCredentials?.ToCredentials());
        }

        public List<SecureCertificate> FetchAuthenticationCertificates()
        {
            return CertificateStore.FetchCertificates();
        }

        public void StoreOnBoardingCookie(string key, string value)
        {
            // The indexer adds or overwrites, so storing the same key twice keeps the last value.
            _file.Write(s => s.OnBoardingCookies[key] = value);
        }

        public string FetchOnBoardingCookie(string key)
        {
            // A missing key yields null instead of throwing; the CA, next CA, client certificate
            // and profile lookups follow the same pattern.
            return _file.Read(s => s.OnBoardingCookies.TryGetValue(key, out var value) ? value : null);
        }

        public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            _file.Write(s => s.CaCertificates[hostname] = base64EncodedCaCertificate);
        }

        public string FetchCaCertificate(string hostname)
        {
            return _file.Read(s => s.CaCertificates.TryGetValue(hostname, out var value) ? value : null);
        }

        /// <summary>
        /// A JSON file takes any certificate text.
        /// </summary>
        public bool VerifyCertificate(string base64EncodedCertificate)
        {
            // Only null or empty text is refused; the content itself is not parsed.
            return !string.IsNullOrEmpty(base64EncodedCertificate);
        }

        public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
        {
            // The next CA is kept apart from the current one until MigrateNextCaCertificate
            // promotes it.
            _file.Write(s => s.NextCaCertificates[hostname] = base64EncodedCaCertificate);
        }

        public string FetchNextCaCertificate(string hostname)
        {
            return _file.Read(s => s.NextCaCertificates.TryGetValue(hostname, out var value) ? value : null);
        }

        /// <summary>
        /// The next CA becomes the CA of the host, on-boarding cookies move from the old CA's prefix to the new one,
        /// and the host's client certificates (signed by the old CA) are dropped.
        /// </summary>
        public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
        {
            _file.Write(s =>
            {
                // With no next CA for the host, the data is left as it is: current CA, cookies and
                // client certificates stay unchanged.
                if (!s.NextCaCertificates.TryGetValue(hostname, out var nextCaCertificate))
                {
                    return;
                }

                s.CaCertificates[hostname] = nextCaCertificate;
                s.NextCaCertificates.Remove(hostname);

                // Keys are copied with ToList first because changing a dictionary while
                // enumerating it throws. Example: with prefixes 'a/' and 'b/', cookie 'a/x' is
                // stored again as 'b/x' and 'a/x' is removed, while keys without 'a/' stay.
                foreach (var key in s.OnBoardingCookies.Keys.Where(k => k.StartsWith(previousOnBoardingPrefix)).ToList())
                {
                    s.OnBoardingCookies[nextOnBoardingPrefix + key.Substring(previousOnBoardingPrefix.Length)] = s.OnBoardingCookies[key];
                    s.OnBoardingCookies.Remove(key);
                }

                // For hostname 'host', the name 'u@host' is removed, but 'u@myhost' stays because
                // it does not end in '@host'.
                foreach (var name in s.ClientCertificates.Keys.Where(k => k.EndsWith("@" + hostname)).ToList())
                {
                    s.ClientCertificates.Remove(name);
                }
            });
            Log.Info($"Storage of '{hostname}' migrated to the next CA certificate.");
        }

        /// <summary>
        /// Removes the CA and the next CA of a host.
        /// </summary>
        public void RemoveCaCertificates(string hostname)
        {
            // Both maps change in one write; Dictionary.Remove on a missing key just returns
            // false, so an unknown host changes nothing.
            _file.Write(s =>
            {
                s.CaCertificates.Remove(hostname);
                s.NextCaCertificates.Remove(hostname);
            });
        }

        public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
        {
            _file.Write(s => s.ClientCertificates[distinguishedName] = base64EncodedPkcs12);
        }

        public string FetchClientCertificate(string distinguishedName)
        {
            return _file.Read(s => s.ClientCertificates.TryGetValue(distinguishedName, out var value) ? value : null);
        }

        public void RemoveClientCertificate(string distinguishedName)
        {
            _file.Write(s => s.ClientCertificates.Remove(distinguishedName));
        }

        public string GetSpaConfig()
        {
            // This class has no setter for it: the value comes from the file as loaded, and
            // ClearSpaConfig is the only change offered here.
            return _file.Read(s => s.SpaConfig);
        }

        public void ClearSpaConfig()
        {
            _file.Write(s => s.SpaConfig = null);
        }

        public List<string> FetchProfileIds()
        {
            // ToList copies the keys inside the lock, so later writes do not change the list the
            // caller holds.
            return _file.Read(s => s.Profiles.Keys.ToList());
        }

        public void StoreProfile(string id, string data)
        {
            _file.Write(s => s.Profiles[id] = data);
        }

        public string LoadProfile(string id)
        {
            return _file.Read(s => s.Profiles.TryGetValue(id, out var value) ? value : null);
        }

        public void RemoveProfile(string id)
        {
            _file.Write(s => s.Profiles.Remove(id));
        }

        public void Wipe()
        {
            // Resetting writes an empty SecureFile, dropping credentials, cookies, certificates
            // and profiles; then the certificate store is wiped as well.
            _file.Reset();
            CertificateStore.Wipe();
        }

        /// <summary>
        /// Reads 'secure.json' again, taking changes made outside this process.
        /// </summary>
        public void Reload()
        {
            _file.Reload();
        }

        /// <summary>
        /// Stored shape of a Credentials value; the DataMember names are the JSON keys, so renaming
        /// them would stop values already in secure.json from being read.
        /// </summary>
        [DataContract]
        internal class CredentialsEntry
        {
            [DataMember(Name = "username")] public string Username;
            [DataMember(Name = "password")] public string Password;

            public static CredentialsEntry From(Credentials credentials)
            {
                // Null maps to null, so storing null clears the slot instead of keeping an entry
                // with empty fields.
                return credentials == null ? null : new CredentialsEntry { Username = credentials.Username, Password = credentials.Password };
            }

            public Credentials ToCredentials()
            {
                // Builds a new Credentials from the stored strings, which may themselves be null.
                return new Credentials(Username, Password);
            }
        }

        /// <summary>
        /// Whole content of secure.json; for a new file the collections start empty.
        /// </summary>
        [DataContract]
        internal class SecureFile
        {
            [DataMember(Name = "credentials")] public CredentialsEntry Credentials;
            [DataMember(Name = "configuratorCredentials")] public CredentialsEntry ConfiguratorCredentials;
            [DataMember(Name = "onBoardingCookies")] public Dictionary<string, string> OnBoardingCookies = new Dictionary<string, string>();
            [DataMember(Name = "caCertificates")] public Dictionary<string, string> CaCertificates = new Dictionary<string, string>();
            [DataMember(Name = "nextCaCertificates")] public Dictionary<string, string> NextCaCertificates = new Dictionary<string, string>();
            [DataMember(Name = "clientCertificates")] public Dictionary<string, string> ClientCertificates = new Dictionary<string, string>();
            [DataMember(Name = "profiles")] public Dictionary<string, string> Profiles = new Dictionary<string, string>();
            [DataMember(Name = "spaConfig")] public string SpaConfig;
        }
    }
}
