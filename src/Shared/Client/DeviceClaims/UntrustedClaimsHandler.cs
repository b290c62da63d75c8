/*
 * Maintains the device's untrusted claims token and raises OnUntrustedClaimsTokenUpdated when it
 * changes. RunDeviceClaimsUpdate stores the latest on-demand claims and script checksums and runs
 * an update with a download function. Scheduler ticks call StartScheduledDeviceClaimUpdate, which
 * reuses the stored lists without downloading. Each update, under a lock, renews system claims
 * from the old token, adds on-demand values and script outputs, and adds the profile's spa key and
 * name. It then swaps in the new token and notifies only if the token differs. Scripts run in
 * parallel and are awaited for at most the script timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Extensions;
using Shared.Debug;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Utility;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    ///     An utility class for handling the device claim collection, this will update the claims periodically and fire a
    ///     callback when new claims are available.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler, IUntrustedClaimsTokenConsumer
    {
        public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;

        private readonly IActionCenterConsumer _actionCenter;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly UpdateScheduler _scheduler;
        /// <summary>
        /// The last lists passed to RunDeviceClaimsUpdate; scheduled updates reuse them. Both are
        /// null until that first call.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;
        private readonly int _scriptTimeout;
        /// <summary>
        /// Limits stack-trace logging to the first failed update of this instance.
        /// </summary>
        private bool _stacktracePrinted;
        private readonly ClientType _clientType;

        public UntrustedClaimsToken UntrustedClaimsToken { get; private set; }

        public UntrustedClaimsHandler(
            IActionCenterConsumer actionCenter,
            AppConfiguration appConfig,
            int scriptTimeout,
            int deviceClaimUpdateInterval,
            ClientType clientType)
            : this(
                actionCenter, appConfig.SystemInformationProvider, appConfig.DemandClaimProvider,
                appConfig.DeviceScriptHandler,
                scriptTimeout, deviceClaimUpdateInterval, clientType)
        {
        }

        /// <summary>
        ///     Create the instance of the device claims handler
        /// </summary>
        /// <param name="actionCenter">The action center instance</param>
        /// <param name="systemInformationProvider">The implementation of the system information provider</param>
        /// <param name="demandClaimProvider">The implementation of the on demand claims provider</param>
        /// <param name="deviceScriptHandler">The device script handler</param>
        /// <param name="scriptTimeout">The timeout in milliseconds for running scripts before a timeout exception is thrown</param>
        /// <param name="deviceClaimUpdateInterval">The interval for running the collection of device claims</param>
        /// <param name="clientType">The type of the client</param>
        public UntrustedClaimsHandler(
            IActionCenterConsumer actionCenter,
            ISystemInformationProvider systemInformationProvider,
            IOnDemandClaimProvider demandClaimProvider,
            IDeviceScriptHandler deviceScriptHandler,
            int scriptTimeout,
            int deviceClaimUpdateInterval,
            ClientType clientType
        )
        {
            // Starts with an empty token, so readers do not see null before the first update.
            UntrustedClaimsToken = new UntrustedClaimsToken();

            _scheduler = new UpdateScheduler(deviceClaimUpdateInterval, true);
            // Each scheduler tick runs an update with the stored lists.
            _scheduler.Triggered += StartScheduledDeviceClaimUpdate;

            _actionCenter = actionCenter;
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = demandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _scriptTimeout = scriptTimeout;
            _clientType = clientType;
        }

        /// <summary>
        /// Serializes UpdateDeviceClaims, so a scheduled update and a requested one cannot
        /// interleave renewing and swapping the token.
        /// </summary>
        private readonly object _deviceClaimLock = new object();

        public void CleanUp()
        {
            // Drops all claims by starting a fresh empty token. The stored on-demand claims and
            // checksums are kept.
            UntrustedClaimsToken = new UntrustedClaimsToken();
            _scheduler.Reset();
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            // Changes the current token in place and notifies every time, without the change check
            // that UpdateDeviceClaims applies.
            UntrustedClaimsToken.AddReasonClaim(claimSuffix, value);
            NotifyOnUntrustedClaimsTokenUpdated(UntrustedClaimsToken);
        }

        /// <summary>
        /// Start new device claims update.
        /// This is called when there's new on-demand claims / agent profile to be collected
        /// </summary>
        /// <param name="onDemandClaims">the new on demand claims to be collected</param>
        /// <param name="downloadFunction">if not null, it's called <em>only</em> if there are device scripts that needs updating</param>
        /// <param name="deviceScriptChecksums"> </param>
        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            _scheduler.ScheduleNewUpdate();
            // Runs on the caller's thread, including the wait for device scripts.
            StartDeviceClaimsUpdate(UntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// Run a scheduled device claim update.
        /// This is called automatically at the configured device claim update interval.
        /// You should not need to call this method yourself, let the scheduler take care of it
        /// </summary>
        public void StartScheduledDeviceClaimUpdate()
        {
            Log.Debug("Starting a scheduled device claim update");
            // A null download function means missing or outdated scripts are not fetched; they are
            // reported as not found and produce no claim.
            StartDeviceClaimsUpdate(UntrustedClaimsToken, _onDemandClaims, _deviceScriptChecksums, downloadFunction: null);
        }

        protected virtual void StartDeviceClaimsUpdate(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            try
            {
                UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception ex)
            {
                // Catches everything, so a failed update, such as a runScript claim without a
                // "name" parameter, never reaches the scheduler or caller. The previous token then
                // stays in place.
                Log.Error($"Device claim updated failed '{ex.Message}'");
                if (!_stacktracePrinted)
                {
                    Log.Error(ex.StackTrace);
                    _stacktracePrinted = true;
                }
            }
        }

        protected void UpdateDeviceClaims(UntrustedClaimsToken oldUntrustedClaimsToken,
            List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            bool fireChangeEvent;
            UntrustedClaimsToken newClaims;

            lock (_deviceClaimLock)
            {
                // A null old token becomes an empty one, so renewal and the later comparison have
                // an object to work on.
                if (oldUntrustedClaimsToken == null)
                {
                    oldUntrustedClaimsToken = new UntrustedClaimsToken();
                }

                var systemUntrustedClaimsToken = DeviceClaimCollector.RenewAndMigrateClaims(_systemInformationProvider, oldUntrustedClaimsToken, _clientType);

                newClaims = RetrieveNewUntrustedClaimsToken(systemUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
                AddSpaKeyAndProfileNameClaim(newClaims);
                UntrustedClaimsToken = newClaims;

                // Compared inside the lock, so the result matches the token just stored.
                fireChangeEvent = !oldUntrustedClaimsToken.Equals(newClaims);
            }

            // Only notify the client when there's changes
            if (fireChangeEvent)
            {
                // Raised outside the lock, so subscriber code does not run while updates are
                // blocked.
                NotifyOnUntrustedClaimsTokenUpdated(newClaims);
            }
        }

        private void AddSpaKeyAndProfileNameClaim(UntrustedClaimsToken token)
        {
            // With no selected profile, neither claim is added.
            var profile = _actionCenter.AppSettings?.Setup?.SelectedProfile;
            if (profile != null)
            {
                // Falls back to the built-in spa's name when the controller URL has no spa set.
                var spaKey = profile.ControllerUrl.Spa != null ? profile.ControllerUrl.Spa.Name : SpaConfig.BuiltIn().Name;
                token.AddClaim("spaKey", spaKey);
                token.AddClaim("profileName", profile.Name);
            }
        }

        private UntrustedClaimsToken RetrieveNewUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken,
            List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var scriptTasks = new Dictionary<string, Task<string>>();
            // Script tasks are prepared only when checksums were sent. Otherwise every runScript
            // claim finds no script and is skipped with a warning.
            if (deviceScriptChecksums != null && deviceScriptChecksums.Count > 0)
            {
                scriptTasks = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
            }

            var tasks = new List<Task>();
            Log.Info($"Processing on-demand Claims: {onDemandClaims.ToArrayString()}");
            foreach (var onDemandClaim in onDemandClaims ?? new List<OnDemandClaimContract>())
            {
                // When scripts may not run, runScript claims take the else branch and are resolved
                // like any other on-demand claim.
                if (CanRunDeviceScripts() && onDemandClaim.Command == "runScript")
                {
                    // A missing "name" parameter throws here and aborts the whole update.
                    var scriptName = onDemandClaim.Parameters["name"];
                    if (! scriptTasks.ContainsKey(scriptName))
                    {
                        Log.Warn($"No script found? {scriptName}");
                        continue;
                    }

                    // Both the run task and its claim-writing continuation are collected, so the
                    // wait below also covers adding the claim.
                    var scriptRunTasks = RunDeviceScript(untrustedClaimsToken, _scriptTimeout, onDemandClaim, scriptTasks, scriptName);
                    tasks.AddRange(scriptRunTasks);
                }
                else
                {
                    var claimValue = DeviceClaimCollector.GetOnDemandClaimValue(_onDemandClaimProvider, onDemandClaim);
                    // A null value adds no claim for this entry.
                    if (claimValue != null)
                    {
                        untrustedClaimsToken.AddClaim(onDemandClaim.ClaimName, claimValue);
                    }
                }
            }

            // wait for all scripts to complete
            if (tasks.Count > 0)
            {
                try
                {
                    // Returns false if tasks are still running at the timeout. Those tasks are not
                    // canceled, and their continuations can still add claims to this token after
                    // it has been returned.
                    var done = Task.WaitAll(tasks.ToArray(), _scriptTimeout);
                    if (!done) Log.Warn($"Not all on-demand device scripts are complete after {_scriptTimeout} milliseconds.");
                }
                catch (AggregateException)
                {
                    // a script task that faulted or was canceled adds no claim (RunDeviceScript logs it); the others stay
                }
            }

            return untrustedClaimsToken;
        }

        protected virtual bool CanRunDeviceScripts() {
            // Don't run device scripts in the service
            return !DeviceClaimCollector.IsService(_clientType);
        }

        private IEnumerable<Task> RunDeviceScript(UntrustedClaimsToken untrustedClaimsToken, int runScriptTimeout, OnDemandClaimContract onDemandClaim,
            Dictionary<string, Task<string>> scriptTasks, string scriptName)
        {
            var tasks = new List<Task>();

            // Without an "args" parameter, arguments stays null and is passed on as null.
            onDemandClaim.Parameters.TryGetValue("args", out var arguments);
            var runScriptTask = _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName], arguments, runScriptTimeout);
            // Runs however the script task ends. task.Result throws AggregateException if that
            // task faulted or was canceled, and the exception is logged, not rethrown.
            var claimValueTask = runScriptTask.ContinueWith(task => {
                try
                {
                    var onDemandValue = task.Result;
                    // Null or empty script output adds no claim.
                    if (!string.IsNullOrEmpty(onDemandValue))
                    {
                        untrustedClaimsToken.AddClaim(onDemandClaim.ClaimName, onDemandValue);
                    }
                }
                catch (AggregateException ex)
                {
                    Log.Warn($"Run script '{scriptName}' has failed. Reason: {ex.InnerException?.Message}");
                }
            },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

            tasks.Add(runScriptTask);
            tasks.Add(claimValueTask);

            return tasks;
        }

        /// <summary>
        /// Save device scripts on disk, their contents are downloaded using <paramref name="downloadFunction"/>, that will be called only if there are device scripts that needs updating.
        /// </summary>
        /// <param name="scriptsToDownload">scripts key and information, downloaded using <paramref name="downloadFunction"/></param>
        /// <param name="downloadFunction">a function to download scripts</param>
        /// <returns></returns>
        private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // Runs the download on the thread pool with the names of the scripts that need
            // updating; the save step waits on it.
            var downloadTask = Task.Run(() => downloadFunction(scriptsToDownload.Keys));
            return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
        }

        private Dictionary<string, Task<string>> PrepareDeviceScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            Task deviceScriptSaveTask = null;

            // Both dictionaries map a script Name to its local path.
            var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var scriptsAlreadyExist);
            if (downloadFunction != null && scriptsToDownload.Count > 0)
            {
                Log.Info($"Downloading device scripts: {scriptsToDownload.Keys.ToArrayString()}");
                deviceScriptSaveTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
            }

            var result = new Dictionary<string, Task<string>>();
            foreach (var deviceScript in deviceScriptChecksums)
            {
                // Scripts that need a download get a continuation that yields their path once
                // saving finishes. NotOnFaulted cancels that continuation if saving failed, so
                // RunDeviceScriptAsync logs a download failure and the claim is skipped.
                if (scriptsToDownload.ContainsKey(deviceScript.Name) && deviceScriptSaveTask != null)
                {
                    result.Add(deviceScript.Name, deviceScriptSaveTask.ContinueWith<string>(task => scriptsToDownload[deviceScript.Name],
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnFaulted,
                        TaskScheduler.Current));
                }
                else if (scriptsAlreadyExist != null && scriptsAlreadyExist.ContainsKey(deviceScript.Name))
                {
                    // Current local copies get an already completed task holding their path. A
                    // script that needs a download when there is no download function fits neither
                    // branch and is left out.
                    result.Add(deviceScript.Name, Task.FromResult(scriptsAlreadyExist[deviceScript.Name]));
                }
            }
            return result;
        }

        private void NotifyOnUntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken)
        {
            // Subscribers run synchronously on the thread that changed the token.
            OnUntrustedClaimsTokenUpdated?.Invoke(untrustedClaimsToken);
        }
    }
}
