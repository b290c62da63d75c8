/*
 * Declares the stored client settings: read-write values such as service mode, user approval,
 * managed config, display name, controller URL, profile, auto-start and auto-SAML, plus read-only
 * defaults for timeouts, remember-me, profiles and paths. Wipe is the only method, and it acts on
 * the settings as a whole rather than on one key.
 */
using System;
using System.Collections.Generic;

namespace Shared.Client.App.Interfaces
{
    public interface ISettingsManager
    {
        bool IsService { get; set; }

        void Wipe();

        bool HasUserApproval { get; set; }

        string ManagedAppConfig { get; set; }

        string DisplayName { get; set; }

        Uri ControllerUrl { get; set; }

        TimeoutSettings TimeoutSettings { get; }

        bool DefaultRememberMe { get; }

        byte[] SelectedProvider { get; set; }

        List<string> DefaultProfiles { get; }

        string PreferredAuthenticationCertificateName { get; }
        string ScriptsPath { get; }

        string Profile { get; set; }
        string InstallerDownloadTemporaryPath { get; }

        bool AutoStart { get; set; }
        bool AutoSaml { get; set; }

        /// <summary>
        /// This is a settable flag here, while IVersionUpdateLogic declares a method of the same
        /// name.
        /// </summary>
        bool HasPendingVersionUpdate { get; set; }
    }
}
