/*
 * Keeps the client's settings in settings.json through a JsonFileStore that is not owner-only, and
 * creates the scripts and installer folders under the same data folder. Each getter reads the
 * in-memory copy under the store's lock, and each setter rewrites the whole file, so values
 * persist at once and threads see them consistently. Some values are not stored at all: IsService
 * lives only in memory, TimeoutSettings is always the defaults, and the two folder paths are fixed
 * at construction. Reload picks up edits made by other processes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Settings kept in 'settings.json' of the data folder; every change is written at once.
    /// </summary>
    public class FileSettingsManager : ISettingsManager
    {
        private readonly JsonFileStore<SettingsFile> _file;

        public FileSettingsManager(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _file = new JsonFileStore<SettingsFile>(Path.Combine(dataFolder, "settings.json"), false);
            // CreateDirectory returns the folder's info, so the full path is kept and the folder
            // is sure to exist.
            ScriptsPath = Directory.CreateDirectory(Path.Combine(dataFolder, "scripts")).FullName;
            InstallerDownloadTemporaryPath = Directory.CreateDirectory(Path.Combine(dataFolder, "installer")).FullName;
        }

        /// <summary>
        /// How this process runs; not stored.
        /// </summary>
        public bool IsService { get; set; }

        /// <summary>
        /// Always the default timeouts; nothing in the file changes them.
        /// </summary>
        public TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;

        public string ScriptsPath { get; }

        public string InstallerDownloadTemporaryPath { get; }

        public bool HasUserApproval
        {
            get => _file.Read(s => s.HasUserApproval);
            set => _file.Write(s => s.HasUserApproval = value);
        }

        public string ManagedAppConfig
        {
            get => _file.Read(s => s.ManagedAppConfig);
            set => _file.Write(s => s.ManagedAppConfig = value);
        }

        public string DisplayName
        {
            get => _file.Read(s => s.DisplayName);
            set => _file.Write(s => s.DisplayName = value);
        }

        public Uri ControllerUrl
        {
            // An empty or missing URL reads as null; any other text is parsed into a new Uri on
            // every get.
            get => _file.Read(s => string.IsNullOrEmpty(s.ControllerUrl) ? null : new Uri(s.ControllerUrl));
            // Setting null stores null, which the getter reads back as null.
            set => _file.Write(s => s.ControllerUrl = value?.ToString());
        }

        /// <summary>
        /// Has no setter here, so its value comes only from the file's contents.
        /// </summary>
        public bool DefaultRememberMe => _file.Read(s => s.DefaultRememberMe);

        public byte[] SelectedProvider
        {
            get => _file.Read(s => s.SelectedProvider);
            set => _file.Write(s => s.SelectedProvider = value);
        }

        /// <summary>
        /// Returns a new list on each call, empty when none are stored, so callers can change it
        /// without touching the stored settings.
        /// </summary>
        public List<string> DefaultProfiles => _file.Read(s => new List<string>(s.DefaultProfiles ?? new List<string>()));

        public string PreferredAuthenticationCertificateName
        {
            get => _file.Read(s => s.PreferredAuthenticationCertificateName);
            set => _file.Write(s => s.PreferredAuthenticationCertificateName = value);
        }

        /// <summary>
        /// Set by the configurator when the authentication certificate was chosen from the local computer certificates.
        /// </summary>
        public bool UseLocalComputerCertificateStore
        {
            get => _file.Read(s => s.UseLocalComputerCertificateStore);
            set => _file.Write(s => s.UseLocalComputerCertificateStore = value);
        }

        public string Profile
        {
            get => _file.Read(s => s.Profile);
            set => _file.Write(s => s.Profile = value);
        }

        public bool AutoStart
        {
            get => _file.Read(s => s.AutoStart);
            set => _file.Write(s => s.AutoStart = value);
        }

        public bool AutoSaml
        {
            get => _file.Read(s => s.AutoSaml);
            set => _file.Write(s => s.AutoSaml = value);
        }

        public bool HasPendingVersionUpdate
        {
            get => _file.Read(s => s.HasPendingVersionUpdate);
            set => _file.Write(s => s.HasPendingVersionUpdate = value);
        }

        public void Wipe()
        {
            // Writes an empty SettingsFile, so every stored value returns to its default;
            // IsService and the folder paths are unaffected.
            _file.Reset();
        }

        /// <summary>
        /// Reads 'settings.json' again, taking changes made outside this process.
        /// </summary>
        public void Reload()
        {
            _file.Reload();
        }

        /// <summary>
        /// Whole content of settings.json; the DataMember names are the JSON keys and must stay as
        /// they are for existing files to be read.
        /// </summary>
        [DataContract]
        internal class SettingsFile
        {
            [DataMember(Name = "hasUserApproval")] public bool HasUserApproval;
            [DataMember(Name = "managedAppConfig")] public string ManagedAppConfig;
            [DataMember(Name = "displayName")] public string DisplayName;
            [DataMember(Name = "controllerUrl")] public string ControllerUrl;
            [DataMember(Name = "defaultRememberMe")] public bool DefaultRememberMe;
            /// <summary>
            /// Kept as raw bytes; FileConfiguratorManager.RemoveProvider clears it.
            /// </summary>
            [DataMember(Name = "selectedProvider")] public byte[] SelectedProvider;
            [DataMember(Name = "defaultProfiles")] public List<string> DefaultProfiles;
            [DataMember(Name = "preferredAuthenticationCertificateName")] public string PreferredAuthenticationCertificateName;
            [DataMember(Name = "useLocalComputerCertificateStore")] public bool UseLocalComputerCertificateStore;
            [DataMember(Name = "profile")] public string Profile;
            [DataMember(Name = "autoStart")] public bool AutoStart;
            [DataMember(Name = "autoSaml")] public bool AutoSaml;
            [DataMember(Name = "hasPendingVersionUpdate")] public bool HasPendingVersionUpdate;
        }
    }
}
