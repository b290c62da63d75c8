/*
 * Keeps the client's current setup state, namely user approval, display name, the list of stored
 * profile ids and the selected profile, and writes each change through to the settings manager or
 * secure storage. Preload fills this state from storage and must run before ProfileIds is read.
 * Profiles are kept as JSON strings in secure storage under their extracted id. StoreProfile
 * renames a new profile whose name clashes with another before saving and selecting it. TryMigrate
 * turns older single-controller settings into a stored profile and clears the old entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Profile
{
    public class Setup
    {
        /// <summary>
        /// True only once the user has approved and a profile is selected; SetupLogic.Process uses
        /// this to decide when setup is finished.
        /// </summary>
        public bool Created => UserApproval && SelectedProfile != null;

        public bool UserApproval { get; private set; }

        private string _displayName;

        public string DisplayName {
            get => _displayName ?? "";
            private set => _displayName = value;
        }

        public Profile SelectedProfile { get; private set; }

        public List<string> ProfileIds { get; private set; }

        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;

        public Setup(ISettingsManager settingsManager, ISecureStorage secureStorage)
        {
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        public void ClearProfile()
        {
            SelectedProfile = null;
        }

        public void AcceptUserApproval()
        {
            UserApproval = true;
            _settingsManager.HasUserApproval = true;
        }

        public void UpdateDisplayName(string displayName)
        {
            DisplayName = displayName;
            _settingsManager.DisplayName = displayName;
        }

        public void UpdateIdentityProvider(IdentityProvider provider)
        {
            // SelectedProfile must be set. The whole profile is rewritten to secure storage so
            // that the changed provider persists.
            SelectedProfile.UpdateIdentityProvider(provider);
            _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
        }

        public void Preload()
        {
            UserApproval = _settingsManager.HasUserApproval;
            DisplayName = _settingsManager.DisplayName;
            ProfileIds = _secureStorage.FetchProfileIds();
        }

        /// <summary>
        /// Runs only when both an old controller URL and an old serialized provider exist;
        /// otherwise it returns false and changes nothing. On success it stores and selects the new
        /// profile, then clears the old SPA config, controller URL and provider so migration cannot
        /// run again, and refreshes ProfileIds. An ArgumentNullException or FormatException, for
        /// example from bad Base64, is logged and gives false.
        /// </summary>
        public bool TryMigrate()
        {
            try
            {
                var controllerUrl = _settingsManager.ControllerUrl;
                var spaConfigOldStored = _secureStorage.GetSpaConfig();
                // The old SPA config is stored as Base64 of UTF-8 JSON, so it is decoded in two
                // steps.
                var spaConfigJsonOld = spaConfigOldStored != null
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(spaConfigOldStored))
                    : null;

                var providerOldBinary = _settingsManager.SelectedProvider;

                if (controllerUrl != null && providerOldBinary != null)
                {
                    var spaConfig = spaConfigJsonOld != null
                            ? Serializer.ToObject<SpaConfig>(spaConfigJsonOld)
                            : SpaConfig.BuiltIn()
                        ;

                    var identityProvider = IdentityProvider.ParseIdentityProvider(providerOldBinary);
                    controllerUrl = UrlFormatter.NormalizedControllerUrl(controllerUrl.ToString(), out var profileLink);
                    var profileName = "";

                    // A non-empty profile link means the stored URL carried a full profile
                    // configuration, which can fill gaps the old data left.
                    if (!string.IsNullOrEmpty(profileLink))
                    {
                        Log.Info("Controller URL is a full profile link.");
                        var urlConfig = UrlFormatter.ParseUrlConfig(profileLink);

                        // The link's SPA is used only when no old SPA config was stored, so an
                        // explicitly stored one wins.
                        if (string.IsNullOrEmpty(spaConfigJsonOld) && urlConfig.Spa != null)
                        {
                            Log.Debug($"Overriding SPA: {urlConfig.Spa.Name}");
                            spaConfig = urlConfig.Spa;
                        }

                        // When the old provider bytes did not parse, a new provider is built from
                        // the link's provider name. It is a certificate provider if a preferred
                        // authentication certificate is configured, and otherwise a credential
                        // provider with remember-me on.
                        if (identityProvider == null && !string.IsNullOrEmpty(urlConfig.IdentityProviderName))
                        {
                            profileName = urlConfig.IdentityProviderName;

                            if (!string.IsNullOrEmpty(_settingsManager.PreferredAuthenticationCertificateName))
                            {
                                identityProvider = new CertificateProvider(profileName, profileName);
                            }
                            else
                            {
                                identityProvider = new CredentialProvider(profileName, profileName, true, new Tokens.Credentials());
                            }
                        }
                    }

                    var controllerUrlObject = new ControllerUrl(controllerUrl, spaConfig);
                    // The id is the host and the provider name joined by a dash: host "h" with
                    // provider "p" gives "h-p", and with no provider the id ends in a bare dash.
                    var profileId = controllerUrl.Host + "-" + identityProvider?.Name;

                    SelectedProfile = new Profile(profileId, controllerUrlObject, identityProvider);

                    _secureStorage.StoreProfile(SelectedProfile.ExtractedId, SelectedProfile.ToJsonString());
                    _secureStorage.ClearSpaConfig();
                    _settingsManager.ControllerUrl = null;
                    _settingsManager.SelectedProvider = null;

                    ProfileIds = _secureStorage.FetchProfileIds();
                    return true;
                }
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is FormatException)
            {
                Log.Error($"Restore invalid profile. {ex.Message}.");
            }

            return false;
        }

        private Profile FetchProfile(string id)
        {
            var json = _secureStorage.LoadProfile(id);
            return Profile.CreateFromJson(json);
        }

        public void SetProfile(string id)
        {
            try
            {
                // For a malformed or missing profile the error is logged and the previous
                // selection stays.
                SelectedProfile = FetchProfile(id);
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is FormatException || ex is UrlException)
            {
                Log.Error($"Restore invalid profile. {ex.Message}.");
            }
        }

        public void RemoveProfile(string id)
        {
            _secureStorage.RemoveProfile(id);
        }

        /// <summary>
        /// Loads every stored profile; exceptions from parsing any one of them are not caught here.
        /// </summary>
        private IList<Profile> FetchAllProfiles()
        {
            var ids = _secureStorage.FetchProfileIds();

            return ids
                .Select(id => _secureStorage.LoadProfile(id))
                .Select(Profile.CreateFromJson)
                .ToList();
        }

        /*
         * Stores the profile with a new name in case there allready exists a profile with the same name.
         */
        private void SafeStoreProfile(Profile newProfile)
        {
            // Exceptions of the listed types are logged and rethrown, so a failed store leaves
            // SelectedProfile and the default profile setting unchanged.
            try
            {
                var existingProfiles = FetchAllProfiles();
                RenameIfExists(newProfile, existingProfiles);
                var profileId = newProfile.ExtractedId;
                _secureStorage.StoreProfile(profileId, newProfile.ToJsonString());

                SelectedProfile = newProfile;
                _settingsManager.Profile = profileId;
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is FormatException || ex is UrlException)
            {
                Log.Error($"Restore invalid profile. {ex.Message}.");
                throw;
            }
        }

        /// <summary>
        /// Renames only when another profile with a different id already has the same name. The
        /// first clash appends "-1" and later clashes bump the last digit, so "Work" becomes
        /// "Work-1", then "Work-2", and so on up to "Work-9". After nine tries it stops even if the
        /// name still clashes. The regex checks for a single trailing digit only.
        /// </summary>
        private void RenameIfExists(Profile newProfile, IList<Profile> existingProfiles, int tryNumber = 0)
        {
            bool TestExistance(Profile existingProfile) =>
                existingProfile.Name == newProfile.Name &&
                existingProfile.ExtractedId != newProfile.ExtractedId
                ;

            if (!existingProfiles.Any(TestExistance) || tryNumber > 8)
                return;

            if (tryNumber > 0 && Regex.IsMatch(newProfile.Name, @".*\-[0-9]$"))
            {
                newProfile.Name = Regex.Replace(newProfile.Name,
                        $"-{tryNumber}$",
                        $"-{tryNumber + 1}"
                    )
                    ;
            }
            else
            {
                newProfile.Name += "-1"
                    ;
            }

            RenameIfExists(newProfile, existingProfiles, tryNumber + 1);
        }

        public void StoreProfile(string name, ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            string newCertificate
        )
        {
            // Providers that support remember-me take the configured default before the profile is
            // saved.
            if (identityProvider is IRememberMe rememberIdentityProvider)
            {
                rememberIdentityProvider.RememberMe = _settingsManager.DefaultRememberMe;
            }

            SafeStoreProfile(new Profile(name, controllerUrl, identityProvider));

            if (newCertificate != null)
            {
                // The controller's CA certificate is stored keyed by the controller host rather
                // than by profile.
                _secureStorage.StoreCaCertificate(controllerUrl.Url.Host, newCertificate);
            }

            // Outside service mode, stored credentials are removed once a new profile has been
            // saved.
            if (!_settingsManager.IsService)
            {
                _secureStorage.RemoveCredentials();
            }

            ProfileIds = _secureStorage.FetchProfileIds();
        }

        /// <summary>
        /// Returns the first profile whose controller URL equals the given Uri and whose provider
        /// name matches, or null if none does; a profile without a provider matches only a null
        /// name.
        /// </summary>
        public Profile FindProfile(Uri controllerUrl, string identityProviderName)
        {
            var profiles = FetchAllProfiles();

            foreach (var profile in profiles)
            {
                if (profile.ControllerUrl.Url.Equals(controllerUrl) &&
                    profile.IdentityProvider?.Name == identityProviderName)
                {
                    return profile;
                }
            }

            return null;
        }

        public void ClearRememberMe()
        {
            // Does nothing when no profile is selected or its provider lacks remember-me;
            // otherwise the change is persisted through UpdateIdentityProvider.
            var selectedIdentityProvider = SelectedProfile?.IdentityProvider;

            if (selectedIdentityProvider is IRememberMe rememberMe)
            {
                rememberMe.RememberMe = false;
                UpdateIdentityProvider(selectedIdentityProvider);
            }
        }
    }
}
