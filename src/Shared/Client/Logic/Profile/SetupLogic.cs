/*
 * Coordinates setup changes by queuing them as unstarted tasks and running one task per call to
 * Process, on the caller's thread. CreateProfile, SetProfile, RemoveProfile and AcceptUserApproval
 * only enqueue work and return an awaiter, which completes after Process has run that task. An
 * exception thrown inside a task is stored on it and surfaces when the awaiter's result is read.
 * RetrieveSetup loads stored state into the shared Setup, and migrates or creates profiles when
 * none exist. In service mode Process keeps retrying it on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Url;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;

namespace Shared.Client.Logic.Profile
{
    public class SetupLogic
    {
        public delegate void SetupUpdated();

        /// <summary>
        /// Lets the UI layer know that it should consider rerendering per "setup" changes.
        /// </summary>
        public event SetupWillBeUpdated OnSetupWillBeUpdated;


        /// <summary>
        /// Signal the agent core that there's been a setup change, which should be persisted.
        /// </summary>
        public event SetupUpdated OnSetupUpdated;
        public delegate void SetupWillBeUpdated();

        /// <summary>
        /// Holds tasks that were created but not started; only Process starts them, one per call,
        /// in the order they were queued.
        /// </summary>
        private readonly Queue<Task> _taskProcessingQueue = new Queue<Task>();

        private readonly Setup _currentSetup;

        private readonly ISettingsManager _settingsManager;

        private readonly IControllerLoginApi _controllerLoginApi;

        /// <summary>
        /// Controls how often service mode retries RetrieveSetup; CreateProfile resets it after a
        /// profile is stored.
        /// </summary>
        private readonly Timeout _headlessRetryTimeout;

        /// <summary>
        /// Set when InitializeSetup found configured controller URLs and queued profile creation
        /// for them.
        /// </summary>
        public bool WillMigrate;
        
        public SetupLogic(
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            IControllerLoginApi controllerLoginApi
        )
        {
            _settingsManager = settingsManager;
            _currentSetup = new Setup(settingsManager, secureStorage);
            _controllerLoginApi = controllerLoginApi;
            _headlessRetryTimeout = new TimeoutIncreasing(1, 30, Timeout.Behavior.Inactive);
        }

        /// <summary>
        /// Preload runs first so that ProfileIds is filled. With no stored profiles it falls back
        /// to InitializeSetup. Otherwise, if the remembered default id is not among the stored ids,
        /// the first id becomes the new default; for example, ids [a, b] with default c selects a
        /// and saves a as the default.
        /// </summary>
        public Setup RetrieveSetup(Action<Exception> createProfileErrorHandler = null)
        {
            _currentSetup.Preload();
            var ids = _currentSetup.ProfileIds;
            var defaultProfileId = _settingsManager.Profile;

            if (ids.Count == 0)
            {
                InitializeSetup(createProfileErrorHandler);
            }
            else
            {
                if (!ids.Contains(defaultProfileId))
                {
                    var selectedId = ids.First();
                    _settingsManager.Profile = selectedId;
                    defaultProfileId = selectedId;
                }

                _currentSetup.SetProfile(defaultProfileId);
            }
            

            OnSetupWillBeUpdated?.Invoke();
            return _currentSetup;
        }

        private void InitializeSetup(Action<Exception> createProfileErrorHandler)
        {
            Log.Info("No profiles found. Attempting to migrate from older settings.");

            if (_currentSetup.TryMigrate())
            {
                Log.Info("Nothing to migrate.");
                return;
            }

            Log.Info("Retrieving stored setup.");
            var validProfiles = new List<string>();

            // Candidate URLs come from the configured default profiles plus the older single
            // controller URL, and each must carry a URL config to qualify.
            var profiles = _settingsManager.DefaultProfiles;
            var prevProfile = _settingsManager.ControllerUrl;

            if (profiles != null && profiles.Any())
            {
                foreach (string profile in profiles)
                {
                    if (CheckProfile(profile) != null)
                    {
                        validProfiles.Add(profile);
                    }
                }
            }

            if (!string.IsNullOrEmpty(UrlFormatter.GetUrlConfig(prevProfile)))
            {
                validProfiles.Add(prevProfile.ToString());
            }
            
            if (!validProfiles.Any())
            {
                Log.Info("No setup is stored.");
                return;
            }

            Log.Info("Found stored Controller URL includes config.");
            WillMigrate = true;
            // Each URL only enqueues a CreateProfile task, so the profiles are created on later
            // Process calls, not here.
            foreach (var url in validProfiles)
            {
                CreateProfile(url, createProfileErrorHandler);
            }
        }

        /// <summary>
        /// Returns the URL as an absolute Uri only when it parses and includes a URL config;
        /// otherwise returns null.
        /// </summary>
        private static Uri CheckProfile(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var possibleControllerUrl))
            {
                return null;
            }

            if (string.IsNullOrEmpty(UrlFormatter.GetUrlConfig(possibleControllerUrl)))
            {
                Log.Info("No setup is stored.");
                return null;
            }

            return possibleControllerUrl;
        }

        /// <summary>
        /// Approval is deferred to the queue and takes effect when Process reaches it.
        /// </summary>
        public TaskAwaiter AcceptUserApproval()
        {
            var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        /**
         * Note that this method can throw if there are problems with savind the setting.
         */
        public void SetDisplayName(string displayName)
        {
            if (!DisplayNameValidation.Validate(displayName, out string filteredDisplayName, out ErrorMessage errorMessage))
            {
                throw new ErrorMessageException(errorMessage.Message);
            }
            _currentSetup.UpdateDisplayName(filteredDisplayName);
            OnSetupUpdated?.Invoke();
        }

        public Profile FindProfile(Uri controllerUrl, string identityProviderName)
        {
            return _currentSetup.FindProfile(controllerUrl, identityProviderName);
        }

        /// <summary>
        /// The UI is told at once that setup will change, while the work itself runs later in
        /// Process. The task validates the URL, resets the login API and asks the controller for
        /// its provider and certificate. It then stores and selects the new profile.
        /// </summary>
        public TaskAwaiter CreateProfile(string url, Action<Exception> errorHandler = null)
        {
            OnSetupWillBeUpdated?.Invoke();

            var task = new Task(() =>
            {
                Log.Info("New Controller URL received.");

                try
                {
                    // Validate URL:
                    var controllerUrlObject = UrlFormatter.ValidateControllerUrl(url, out var urlConfig);

                    var newControllerUrl = new Components.Controller.Types.ControllerUrl(controllerUrlObject, urlConfig.Spa);
                    _controllerLoginApi.CleanUp();

                    /* 
                     * This will contact the controller API to determine the authentication provider used by the configured controller,
                     * in order to be prepared to handle the login conditions that each may use:
                     */
                    _controllerLoginApi.InitializeController(
                        newControllerUrl,
                        urlConfig.CaFingerprint,
                        urlConfig.IdentityProviderName,
                        out IdentityProvider newIdentityProvider,
                        out string newCertificate
                    );

                    // Without a profile name in the URL config, the name is the host and the
                    // provider name, so host "h" with provider "p" gives "h-p".
                    var profileName = urlConfig.ProfileName ?? controllerUrlObject.Host + "-" + newIdentityProvider.Name;

                    _currentSetup.StoreProfile(
                        profileName,
                        newControllerUrl,
                        newIdentityProvider,
                        newCertificate
                    );

                    _headlessRetryTimeout.Reset();
                }
                catch (UrlException ex)
                {
                    // For URL errors the handler receives the original exception, while the
                    // awaiter gets an ErrorMessageException carrying the user-friendly text.
                    errorHandler?.Invoke(ex);
                    Log.Info(ex.Message);
                    throw new ErrorMessageException(ex.UserFriendlyError);
                }
                catch (ErrorMessageException ex)
                {
                    errorHandler?.Invoke(ex);
                    throw;
                }
            });

            _taskProcessingQueue.Enqueue(task);
            return task.GetAwaiter();
        }

        /// <summary>
        /// The login action is submitted immediately, before the queued switch runs. The switch
        /// itself cleans up the login API, selects the profile and saves it as the default.
        /// </summary>
        public TaskAwaiter SetProfile(string profileId, ILoginAction loginAction)
        {
            Log.Info("Changing profile.");
            
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();
                _currentSetup.SetProfile(profileId);
                _settingsManager.Profile = profileId;

                Log.Info("Profile changed to " + _currentSetup.SelectedProfile.Name);
            });

            _taskProcessingQueue.Enqueue(task);
            loginAction.SubmitWithLinks(true, false);

            return task.GetAwaiter();
        }

        /// <summary>
        /// Inside the task, removal clears the selection and reruns RetrieveSetup. That picks
        /// another stored profile or starts InitializeSetup, whose CreateProfile calls add further
        /// tasks for later Process calls.
        /// </summary>
        public TaskAwaiter RemoveProfile(string profileId, ILoginAction loginAction)
        {
            OnSetupWillBeUpdated?.Invoke();
            var task = new Task(() =>
            {
                _controllerLoginApi.CleanUp();
                _currentSetup.RemoveProfile(profileId);
                _currentSetup.ClearProfile();

                this.RetrieveSetup(createProfileErrorHandler: null);
            });

            _taskProcessingQueue.Enqueue(task);
            loginAction.SubmitWithLinks(true, false);

            return task.GetAwaiter();
        }

        /// <summary>
        /// Runs at most one queued task per call and raises OnSetupUpdated after it. This happens
        /// even when the task faulted, because the exception is kept on the task rather than thrown
        /// here. With an empty queue in service mode it retries RetrieveSetup once the retry
        /// timeout has expired. Returns true only when the queue is empty and Setup.Created holds.
        /// </summary>
        public bool Process(Time currentTime)
        {
            if (_taskProcessingQueue.Count > 0)
            {
                // Process changes to the setup
                var task = _taskProcessingQueue.Dequeue();
                
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
                
            } else if (_settingsManager.IsService)
            {
                // Every n seconds, if no setup has been found (or created yet), keep trying to find a setup.
                if (!_headlessRetryTimeout.HasTimedOut(currentTime))
                    return false;

                // Reactivating the timeout before the retry starts the next wait, so repeated
                // retries that still find no setup are spaced out.
                _headlessRetryTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);

                this.RetrieveSetup();
            }

            return _taskProcessingQueue.Count == 0 && _currentSetup.Created;
        }
    }
}
