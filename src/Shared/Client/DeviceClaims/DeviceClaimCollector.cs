/*
 * Gathers the claims a client reports about its device, and turns managed app configuration into
 * settings and extra claims. GetSystemClaims adds fixed keys to the provider's custom information:
 * admin status, version, OS, locale, firewall state, MAC addresses, client IPs and client type.
 * RenewAndMigrateClaims wraps those claims in a fresh UntrustedClaimsToken and carries selected
 * values over from the previous token. GetOnDemandClaimValue sends a server-sent command to the
 * on-demand provider. ProcessManagedAppConfig stores a provisioned JSON config and applies its
 * controller URL, and ManagedAppConfigDeviceClaims reads that stored config back as claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims {
    public static class DeviceClaimCollector {
        /// <summary>
        /// Keys under which GetSystemClaims stores each fixed claim. It uses Dictionary.Add, so
        /// custom system information that already holds one of these keys makes the call throw
        /// ArgumentException.
        /// </summary>
        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameClientIps = "clientIPs";
        private const string NameService = "isService";
        private const string NameClientType = "clientType";

        /// <summary>
        /// Keys inside the managed app config. ProcessManagedAppConfig reads the controller URL
        /// under ManagedAppConfigControllerUrl, and ManagedAppConfigDeviceClaims leaves out every
        /// key starting with "ag_".
        /// </summary>
        public static string ManagedAppConfigMainKey = "ag_config";
        public static string ManagedAppConfigControllerUrl = "ag_url";

        /// <summary>
        /// Claim keys copied from the old token into the renewed one; every other old claim is
        /// dropped, because the new token starts from current system claims.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string> {
            "reason",
        };

        /// <summary>
        /// True for Headless, Sso and Connector, false for any other client type; the set is
        /// rebuilt on each call.
        /// </summary>
        public static bool IsService(this ClientType clientType) {
            HashSet<ClientType> serviceClientTypes = new HashSet<ClientType> { ClientType.Headless, ClientType.Sso, ClientType.Connector };
            return serviceClientTypes.Contains(clientType);
        }

        /// <summary>
        /// Starts from the provider's custom information, or from an empty dictionary when that is
        /// null, and adds the fixed claims to that same dictionary. The client type is stored
        /// twice: as its lower-cased name and as the IsService flag. For example, ClientType.Sso
        /// gives "sso" and true.
        /// </summary>
        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType) {
            Dictionary<string, object> customSystemInformation =
                systemInformationProvider.GetCustomSystemInformation() ??
                new Dictionary<string, object>();
            var isAdmin = systemInformationProvider.IsAdmin();
            customSystemInformation.Add(NameAdminClaim, isAdmin);
            var clientVersion = systemInformationProvider.GetClientVersion();
            customSystemInformation.Add(NameClientVersion, clientVersion);
            var os = systemInformationProvider.OsInformation;
            customSystemInformation.Add(NameOs, os);
            var cultureIndependentLocale = systemInformationProvider.GetLocale();
            customSystemInformation.Add(NameLocale, cultureIndependentLocale);
            var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            customSystemInformation.Add(NameFirewallEnabled, firewallEnabled);
            var macAddresses = systemInformationProvider.MacAddresses;
            customSystemInformation.Add(NameMacAddresses, macAddresses);
            var clientIps = GetClientIps();
            customSystemInformation.Add(NameClientIps, clientIps);
            customSystemInformation.Add(NameClientType, clientType.ToString().ToLower());
            customSystemInformation.Add(NameService, clientType.IsService());

            return new ComparableDictionary(customSystemInformation);
        }

        /// <summary>
        /// Maps the contract's Command to one provider call, passing its "path" or "name" parameter
        /// where needed. An unrecognised command falls out of the switch and yields null. Any
        /// exception from reading parameters or from the provider is logged with the claim name and
        /// also yields null, so callers cannot tell a failed claim from an unknown one.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, OnDemandClaimContract onDemandClaim) {
            try {
                switch (onDemandClaim.Command) {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        return onDemandClaimProvider.ProcessList();
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                }
            } catch (Exception e) {
                Log.Warn("On-demand claim '" + onDemandClaim.ClaimName + "' retrieval failed with error. Reason: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds the new token from current system claims, then copies each MigrateKeys entry that
        /// oldToken.Plain contains; keys the old token lacks are skipped.
        /// </summary>
        public static UntrustedClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, UntrustedClaimsToken oldToken, ClientType clientType) {
            var untrustedClaimsToken = new UntrustedClaimsToken();
            ComparableDictionary systemClaims = GetSystemClaims(systemInformationProvider, clientType);
            untrustedClaimsToken.AddClaims(systemClaims);

            foreach (var key in MigrateKeys) {
                if (oldToken.Plain.ContainsKey(key)) {
                    untrustedClaimsToken.AddClaim(key, oldToken.Plain[key]);
                }
            }

            return untrustedClaimsToken;
        }

        private static ComparableList GetClientIps() {
            var clientIps = new List<string>();
            try {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up) {
                        clientIps.AddRange(networkInterface.GetIPProperties().UnicastAddresses
                            .Where(ipInfo => !ipInfo.Address.IsIPv6LinkLocal &&
                                             !IPAddress.IsLoopback(ipInfo.Address) &&
                                             !ipInfo.Address.ToString().StartsWith("169.254."))
                            .Select(ipInfo => ipInfo.Address.ToString()));
                    }
                }
            } catch (NetworkInformationException e) {
                Log.Error("Unable to get client IPs for device claims: " + (e.InnerException ?? e).Message);
            }

            return new ComparableList(clientIps.Distinct().ToList());
        }

        /// <summary>
        /// Returns each non-loopback interface's PhysicalAddress text (hex digits, no separators),
        /// skipping empty ones and duplicates. On NetworkInformationException it logs the inner or
        /// outer message and returns an empty list.
        /// </summary>
        public static ComparableList GetMacAddresses() {
            try {
                return new ComparableList(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                                  nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString()).Distinct().ToList());
            } catch (NetworkInformationException e) {
                Log.Error("Unable to collect Mac address for device claims: " + (e.InnerException ?? e).Message);
            }

            return new ComparableList();
        }

        /// <summary>
        /// Parses the stored config as a flat string-to-string JSON object and keeps entries whose
        /// key does not start with "ag_" (case-sensitive). For example,
        /// {"ag_url":"x","department":"sales"} yields only department mapped to "sales". An empty
        /// config skips parsing, and a FormatException is logged; both yield an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager) {
            var managedAppConfigDeviceClaims = new Dictionary<string, object>();
            string managedAppConfig = settingsManager.ManagedAppConfig;
            if (!string.IsNullOrEmpty(managedAppConfig)) {
                try {
                    var managedConfigDictionary =
                        Serializer.ToObject<Dictionary<string, string>>(managedAppConfig);

                    foreach (var key in managedConfigDictionary.Keys) {
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture)) {
                            managedAppConfigDeviceClaims.Add(key, managedConfigDictionary[key]);
                        }
                    }
                } catch (FormatException e) {
                    Log.Error($"Error while loading managed app config: {e}");
                }
            }

            return managedAppConfigDeviceClaims;
        }

        /// <summary>
        /// Empty input only logs. When not enforced, input equal to the stored config is skipped,
        /// so enforced re-applies an unchanged config. The URL is handled before the config is
        /// stored, so a parse error or a URI that new Uri rejects reaches the outer catch and
        /// leaves the stored config as it was. A URI that parses but fails
        /// IsWellFormedOriginalString is only logged, and the config is still stored.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig,
            bool enforced) {
            try {
                if (string.IsNullOrEmpty(provisionedConfig)) {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info("Loading managed app config: " + provisionedConfig);
                if (!enforced && provisionedConfig == settingsManager.ManagedAppConfig) {
                    return;
                }


                var provisionedConfigDictionary =
                    Serializer.ToObject<Dictionary<string, string>>(provisionedConfig);
                provisionedConfigDictionary.TryGetValue(DeviceClaimCollector.ManagedAppConfigControllerUrl, out var controllerProvisionedUrl);
                if (!string.IsNullOrEmpty(controllerProvisionedUrl)) {
                    Log.Info("Loading managed controller url: " + controllerProvisionedUrl);
                    var controllerProvisionedUri = new Uri(controllerProvisionedUrl);
                    if (controllerProvisionedUri.IsWellFormedOriginalString()) {
                        if (settingsManager.ControllerUrl != controllerProvisionedUri) {
                            settingsManager.ControllerUrl = controllerProvisionedUri;
                        }
                    } else {
                        Log.Error("Invalid controller url in app config: " + controllerProvisionedUrl);
                    }
                }

                if (settingsManager.ManagedAppConfig != provisionedConfig) {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            } catch (Exception e) {
                Log.Error($"Invalid managed app config: {e}");
            }
        }

    }
}
