// Stand-in configuration (hosts.json): what the stand-in controller, identity-provider page and gateways know about
// users, identity providers, sites, files and ports. Stands in for the controller's admin database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Utility.Json;

namespace Hosts
{
    [DataContract]
    public class HostsConfig
    {
        [DataMember(Name = "controllerPort")]
        public int ControllerPort { get; set; } = 27200;

        [DataMember(Name = "httpPort")]
        public int HttpPort { get; set; } = 27201;

        [DataMember(Name = "tokenMinutes")]
        public int TokenMinutes { get; set; } = 720;

        [DataMember(Name = "pushTimeoutSeconds")]
        public int PushTimeoutSeconds { get; set; } = 60;

        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; set; }

        [DataMember(Name = "clientUpdate")]
        public FileEntry ClientUpdate { get; set; }

        [DataMember(Name = "deviceScripts")]
        public List<FileEntry> DeviceScripts { get; set; } = new List<FileEntry>();

        [DataMember(Name = "users")]
        public List<UserEntry> Users { get; set; } = new List<UserEntry>();

        [DataMember(Name = "identityProviders")]
        public List<ProviderEntry> IdentityProviders { get; set; } = new List<ProviderEntry>();

        [DataMember(Name = "sites")]
        public List<SiteEntry> Sites { get; set; } = new List<SiteEntry>();

        public static HostsConfig Load(string path)
        {
            var config = Serializer.ToObject<HostsConfig>(File.ReadAllText(path));
            foreach (var user in config.Users)
            {
                foreach (var site in user.Sites.Where(site => config.FindSite(site) == null))
                {
                    throw new FormatException($"User '{user.Name}' names an unknown site '{site}'.");
                }
            }
            foreach (var provider in config.IdentityProviders)
            {
                foreach (var user in provider.Users.Where(user => config.FindUser(user) == null))
                {
                    throw new FormatException($"Identity provider '{provider.Name}' names an unknown user '{user}'.");
                }
            }
            return config;
        }

        public UserEntry FindUser(string name)
        {
            return Users.FirstOrDefault(user => string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SiteEntry FindSite(string name)
        {
            return Sites.FirstOrDefault(site => site.Name == name);
        }

        public ProviderEntry FindProvider(string name)
        {
            return IdentityProviders.FirstOrDefault(provider => provider.Name == name);
        }

        /// <summary>Stable id derived from a name, so ids survive restarts without being configured.</summary>
        public static Guid IdOf(string kind, string name)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(kind + ":" + name)));
        }
    }

    [DataContract]
    public class UserEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "sites")]
        public List<string> Sites { get; set; } = new List<string>();

        /// <summary>On-boarding kind for MFA providers: totp (default), radius, push or fido2.</summary>
        [DataMember(Name = "mfa")]
        public string Mfa { get; set; }

        [DataMember(Name = "passwordExpiresInDays")]
        public int PasswordExpiresInDays { get; set; }

        [DataMember(Name = "clientUpdate")]
        public bool ClientUpdate { get; set; }

        /// <summary>The controller tells the client to run its VPN driver in FIPS mode.</summary>
        [DataMember(Name = "fips")]
        public bool Fips { get; set; }

        /// <summary>Device scripts sent with their checksums, each also asked for as a runScript on-demand claim.</summary>
        [DataMember(Name = "scripts")]
        public List<string> Scripts { get; set; } = new List<string>();

        /// <summary>Password of the user's .p12 file when a certificate provider lists the user; none when absent.</summary>
        [DataMember(Name = "certificatePassword")]
        public string CertificatePassword { get; set; }

        public string MfaKind => string.IsNullOrEmpty(Mfa) ? "totp" : Mfa.ToLowerInvariant();
    }

    [DataContract]
    public class ProviderEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>LocalDatabase, Ldap, Radius, Credentials, Saml, Certificate or LdapCertificate.</summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "users")]
        public List<string> Users { get; set; } = new List<string>();

        /// <summary>Users must on-board with their MFA kind on their first sign-in from a device.</summary>
        [DataMember(Name = "mfaOnBoarding")]
        public bool MfaOnBoarding { get; set; }

        /// <summary>SAML: the client's local assertion consumer URL.</summary>
        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; set; }

        public Guid Id => HostsConfig.IdOf("provider", Name);

        public bool IsSaml => string.Equals(Type, "saml", StringComparison.OrdinalIgnoreCase);

        public bool IsCertificate => (Type ?? "").EndsWith("certificate", StringComparison.OrdinalIgnoreCase);

        public bool Has(UserEntry user)
        {
            return user != null && Users.Any(name => string.Equals(name, user.Name, StringComparison.OrdinalIgnoreCase));
        }
    }

    [DataContract]
    public class SiteEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "shortName")]
        public string ShortName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "vpnProtocol")]
        public string VpnProtocol { get; set; } = "TLS";

        [DataMember(Name = "gateways")]
        public List<GatewayEntry> Gateways { get; set; } = new List<GatewayEntry>();

        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; } = new List<string>();

        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; } = new List<string>();

        [DataMember(Name = "entitlements")]
        public List<EntitlementEntry> Entitlements { get; set; } = new List<EntitlementEntry>();

        public Guid Id => HostsConfig.IdOf("site", Name);
    }

    [DataContract]
    public class GatewayEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "weight")]
        public int Weight { get; set; } = 1;
    }

    [DataContract]
    public class EntitlementEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "actions")]
        public List<ActionContract> Actions { get; set; } = new List<ActionContract>();

        [DataMember(Name = "appShortcuts")]
        public List<AppShortcutContract> AppShortcuts { get; set; } = new List<AppShortcutContract>();
    }

    [DataContract]
    public class FileEntry
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "filename")]
        public string Filename { get; set; }

        [DataMember(Name = "content")]
        public string Content { get; set; }

        public byte[] Bytes => Encoding.UTF8.GetBytes(Content ?? "");
    }
}
