using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Builds the device-claims (untrusted claims) token: system claims, managed app config claims,
    /// the controller's on-demand claims and the output of its device scripts. The token is built
    /// again every updateInterval seconds, and consumers are notified only when its content
    /// changed. Reason claims survive every rebuild until CleanUp.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler
    {
        private const string RunScriptCommand = "runScript";
        private const string ScriptNameParameter = "name";
        private const string ScriptArgsParameter = "args";
        private const string ReasonClaim = "reason";

        /// <summary>
        /// Time given to a script process beyond its own timeout to be killed and reaped.
        /// </summary>
        private const int ScriptKillGraceSeconds = 2;

        private readonly ISettingsManager _settingsManager;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly int _runScriptTimeout;
        private readonly UpdateScheduler _updateScheduler;

        private readonly object _tokenLock = new object();
        private readonly object _updateLock = new object();

        private UntrustedClaimsToken _untrustedClaimsToken;
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;
        private Func<IEnumerable<string>, List<DeviceScriptFileContract>> _downloadFunction;

        public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;

        /// <summary>
        /// runScriptTimeout is the time, in seconds, that one device script may run. updateInterval
        /// is the time, in seconds, between scheduled rebuilds; zero or less turns them off.
        /// </summary>
        public UntrustedClaimsHandler(ISettingsManager settingsManager, ISystemInformationProvider systemInformationProvider,
            IOnDemandClaimProvider onDemandClaimProvider, IDeviceScriptHandler deviceScriptHandler, int runScriptTimeout, int updateInterval)
        {
            _settingsManager = settingsManager;
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = onDemandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _runScriptTimeout = runScriptTimeout;

            if (updateInterval > 0)
            {
                // Each rebuild schedules the next one itself, so none is left after CleanUp.
                _updateScheduler = new UpdateScheduler((int)Math.Min(int.MaxValue, updateInterval * 1000L), false);
                _updateScheduler.Triggered += RunScheduledDeviceClaimsUpdate;
            }
        }

        /// <summary>
        /// Null until the first update after sign-in, and again after CleanUp.
        /// </summary>
        public UntrustedClaimsToken UntrustedClaimsToken
        {
            get
            {
                lock (_tokenLock)
                {
                    return _untrustedClaimsToken;
                }
            }
        }

        /// <summary>
        /// Stores the reason under the remedy's claim suffix inside the "reason" claim and
        /// publishes the new token at once.
        /// </summary>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            UntrustedClaimsToken token;
            lock (_tokenLock)
            {
                var claims = _untrustedClaimsToken != null
                    ? new Dictionary<string, object>(_untrustedClaimsToken.Plain)
                    : new Dictionary<string, object>();

                var reasons = claims.TryGetValue(ReasonClaim, out var existing) && existing is Dictionary<string, object> existingReasons
                    ? new Dictionary<string, object>(existingReasons)
                    : new Dictionary<string, object>();
                reasons[claimSuffix] = value;
                claims[ReasonClaim] = new ComparableDictionary(reasons);

                token = new UntrustedClaimsToken();
                token.AddClaims(new ComparableDictionary(claims));
                _untrustedClaimsToken = token;
            }

            Log.Info($"Reason claim added for '{claimSuffix}'.");
            OnUntrustedClaimsTokenUpdated?.Invoke(token);
        }

        /// <summary>
        /// Runs on the caller's thread, so the token holds the on-demand and script claims before
        /// the caller asks for entitlements. The claims and the download function replace the ones
        /// kept for the scheduled rebuilds, which start afterwards.
        /// </summary>
        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var claims = onDemandClaims ?? new List<OnDemandClaimContract>();
            var checksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
            lock (_tokenLock)
            {
                _onDemandClaims = claims;
                _deviceScriptChecksums = checksums;
                _downloadFunction = downloadFunction;
            }

            try
            {
                StartDeviceClaimsUpdate(UntrustedClaimsToken, claims, checksums, downloadFunction);
            }
            finally
            {
                ScheduleNextUpdate(claims);
            }
        }

        /// <summary>
        /// Rebuilds the token in the background now, for example after the device's addresses
        /// changed; the next scheduled rebuild counts from its end. Does nothing before the first
        /// RunDeviceClaimsUpdate or after CleanUp.
        /// </summary>
        public void StartScheduledDeviceClaimUpdate()
        {
            lock (_tokenLock)
            {
                if (_onDemandClaims == null)
                {
                    Log.Debug("No device claims configuration yet, scheduled device claims update skipped.");
                    return;
                }
            }

            Task.Run(() => RunScheduledDeviceClaimsUpdate());
        }

        /// <summary>
        /// Stops the scheduled rebuilds and forgets the token and the controller's claim
        /// configuration; an update still running or waiting when this is called is discarded.
        /// </summary>
        public void CleanUp()
        {
            lock (_tokenLock)
            {
                _untrustedClaimsToken = null;
                _onDemandClaims = null;
                _deviceScriptChecksums = null;
                _downloadFunction = null;
                _updateScheduler?.Reset();
            }
        }

        /// <summary>
        /// Runs the update on the calling thread. Overridden where the update has to run in
        /// another security context.
        /// </summary>
        protected virtual void StartDeviceClaimsUpdate(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            UpdateDeviceClaims(oldUntrustedClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        /// <summary>
        /// Collects all claims into a new token, carrying the reason claim over from the old one,
        /// stores it and raises OnUntrustedClaimsTokenUpdated when its content differs. Updates
        /// run one at a time; one whose on-demand claims are no longer the current ones (a newer
        /// sign-in replaced them, or CleanUp removed them) is discarded.
        /// </summary>
        protected void UpdateDeviceClaims(UntrustedClaimsToken oldUntrustedClaimsToken, List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            lock (_updateLock)
            {
                if (!IsCurrent(onDemandClaims))
                {
                    Log.Debug("Device claims configuration changed before the update started, skipping it.");
                    return;
                }

                var oldToken = oldUntrustedClaimsToken ?? new UntrustedClaimsToken();
                UntrustedClaimsToken newToken;
                try
                {
                    newToken = _systemInformationProvider.RenewAndMigrateClaims(oldToken, _settingsManager.IsService);
                }
                catch (Exception e)
                {
                    Log.Error($"Collecting system device claims failed, keeping the current device claims. Reason: {e.Message}");
                    return;
                }

                AddClaims(newToken, CollectOnDemandClaims(onDemandClaims), "on-demand");
                AddClaims(newToken, CollectScriptClaims(onDemandClaims, deviceScriptChecksums, downloadFunction), "device script");
                AddClaims(newToken, CollectManagedAppConfigClaims(), "managed app config");

                bool changed;
                lock (_tokenLock)
                {
                    if (!ReferenceEquals(onDemandClaims, _onDemandClaims))
                    {
                        Log.Info("Device claims configuration changed during the update, discarding the result.");
                        return;
                    }

                    // A reason added while this update ran is newer than the one in the old token.
                    var current = _untrustedClaimsToken;
                    if (current != null && current.Plain.TryGetValue(ReasonClaim, out var reason) &&
                        !(newToken.Plain.TryGetValue(ReasonClaim, out var migrated) && Equals(migrated, reason)))
                    {
                        var withReason = new Dictionary<string, object>(newToken.Plain) { [ReasonClaim] = reason };
                        newToken = new UntrustedClaimsToken();
                        newToken.AddClaims(new ComparableDictionary(withReason));
                    }

                    changed = current == null || !newToken.Plain.ContentEquals(current.Plain);
                    _untrustedClaimsToken = newToken;
                }

                if (changed)
                {
                    Log.Info($"Device claims updated: [{newToken.Plain.Keys.ToArrayString()}]");
                    OnUntrustedClaimsTokenUpdated?.Invoke(newToken);
                }
                else
                {
                    Log.Debug("Device claims unchanged.");
                }
            }
        }

        private void RunScheduledDeviceClaimsUpdate()
        {
            UntrustedClaimsToken token;
            List<OnDemandClaimContract> onDemandClaims;
            List<DeviceScriptChecksumContract> deviceScriptChecksums;
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction;
            lock (_tokenLock)
            {
                token = _untrustedClaimsToken;
                onDemandClaims = _onDemandClaims;
                deviceScriptChecksums = _deviceScriptChecksums;
                downloadFunction = _downloadFunction;
            }

            if (onDemandClaims == null)
            {
                return;
            }

            Log.Debug("Running scheduled device claims update.");
            try
            {
                StartDeviceClaimsUpdate(token, onDemandClaims, deviceScriptChecksums, downloadFunction);
            }
            catch (Exception e)
            {
                // This runs on a timer or pool thread, where nobody else would see the exception.
                Log.Error($"Scheduled device claims update failed. Reason: {e.Message}");
            }
            finally
            {
                ScheduleNextUpdate(onDemandClaims);
            }
        }

        /// <summary>
        /// The next rebuild counts from now; nothing is scheduled once the configuration is gone.
        /// </summary>
        private void ScheduleNextUpdate(List<OnDemandClaimContract> onDemandClaims)
        {
            lock (_tokenLock)
            {
                if (_updateScheduler != null && ReferenceEquals(onDemandClaims, _onDemandClaims))
                {
                    _updateScheduler.ScheduleNewUpdate();
                }
            }
        }

        private bool IsCurrent(List<OnDemandClaimContract> onDemandClaims)
        {
            lock (_tokenLock)
            {
                return onDemandClaims != null && ReferenceEquals(onDemandClaims, _onDemandClaims);
            }
        }

        private Dictionary<string, object> CollectOnDemandClaims(List<OnDemandClaimContract> onDemandClaims)
        {
            var claims = new Dictionary<string, object>();
            foreach (var onDemandClaim in onDemandClaims.Where(claim => claim.Command != RunScriptCommand))
            {
                var value = _onDemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
                if (value == null)
                {
                    Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' ({onDemandClaim.Command}) has no value.");
                    continue;
                }

                claims[onDemandClaim.ClaimName] = value;
            }

            return claims;
        }

        /// <summary>
        /// Fetches the scripts that are missing or outdated with one download, then runs every
        /// runScript claim's script in parallel; a claim whose script fails or times out gets no
        /// value. A script the controller did not list with a checksum is never run.
        /// </summary>
        private Dictionary<string, object> CollectScriptClaims(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var claims = new Dictionary<string, object>();
            var scriptClaims = onDemandClaims.Where(claim => claim.Command == RunScriptCommand).ToList();
            if (scriptClaims.Count == 0)
            {
                return claims;
            }

            Dictionary<string, string> scriptsToFetch;
            Dictionary<string, string> scriptsAlreadyExist;
            try
            {
                scriptsToFetch = _deviceScriptHandler.CheckScripts(deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>(), out scriptsAlreadyExist);
            }
            catch (Exception e)
            {
                Log.Error($"Checking device scripts failed. Reason: {e.Message}");
                return claims;
            }

            Task<List<DeviceScriptFileContract>> downloadTask;
            if (scriptsToFetch.Count == 0)
            {
                downloadTask = Task.FromResult(new List<DeviceScriptFileContract>());
            }
            else if (downloadFunction == null)
            {
                downloadTask = Task.FromException<List<DeviceScriptFileContract>>(new InvalidOperationException("No way to download device scripts."));
            }
            else
            {
                var names = scriptsToFetch.Keys.ToList();
                Log.Info($"Downloading device scripts: [{names.ToArrayString()}]");
                downloadTask = Task.Run(() => downloadFunction(names));
            }

            var saveTask = _deviceScriptHandler.SaveScripts(downloadTask);

            var runs = new Dictionary<string, Task<string>>();
            foreach (var scriptClaim in scriptClaims)
            {
                var parameters = scriptClaim.Parameters ?? new Dictionary<string, string>();
                parameters.TryGetValue(ScriptNameParameter, out var scriptName);
                parameters.TryGetValue(ScriptArgsParameter, out var args);

                Task<string> scriptTask;
                if (scriptName != null && scriptsAlreadyExist.TryGetValue(scriptName, out var existingPath))
                {
                    scriptTask = Task.FromResult(existingPath);
                }
                else if (scriptName != null && scriptsToFetch.TryGetValue(scriptName, out var fetchedPath))
                {
                    scriptTask = saveTask.ContinueWith(save =>
                    {
                        save.GetAwaiter().GetResult();
                        return fetchedPath;
                    }, TaskScheduler.Default);
                }
                else
                {
                    Log.Warn($"Device script '{scriptName}' of claim '{scriptClaim.ClaimName}' is not among the controller's device scripts.");
                    continue;
                }

                runs[scriptClaim.ClaimName] = _deviceScriptHandler.RunDeviceScript(scriptTask, args ?? string.Empty, _runScriptTimeout);
            }

            WaitForScripts(saveTask, runs.Values);

            foreach (var run in runs)
            {
                if (run.Value.Status == TaskStatus.RanToCompletion)
                {
                    claims[run.Key] = run.Value.Result;
                }
                else if (run.Value.IsFaulted)
                {
                    Log.Warn($"Device script claim '{run.Key}' failed. Reason: {run.Value.Exception?.GetBaseException().Message}");
                }
                else
                {
                    Log.Warn($"Device script claim '{run.Key}' did not finish in time.");
                }
            }

            return claims;
        }

        /// <summary>
        /// Waits for the download (bounded by the controller connection) and then for the runs,
        /// which the script handler stops after the script timeout.
        /// </summary>
        private void WaitForScripts(Task saveTask, IEnumerable<Task<string>> runs)
        {
            try
            {
                saveTask.Wait();
            }
            catch (AggregateException e)
            {
                Log.Warn($"Device scripts could not be fetched. Reason: {e.GetBaseException().Message}");
            }

            var runTasks = runs.Cast<Task>().ToArray();
            var timeout = _runScriptTimeout > 0
                ? TimeSpan.FromSeconds(_runScriptTimeout + ScriptKillGraceSeconds)
                : System.Threading.Timeout.InfiniteTimeSpan;
            try
            {
                Task.WaitAll(runTasks, timeout);
            }
            catch (AggregateException)
            {
                // Each failed run is reported on its own by the caller.
            }
        }

        private Dictionary<string, object> CollectManagedAppConfigClaims()
        {
            try
            {
                return _settingsManager.ManagedAppConfigDeviceClaims();
            }
            catch (Exception e)
            {
                Log.Warn($"Managed app config device claims could not be read. Reason: {e.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Claims already in the token win over later sources with the same name.
        /// </summary>
        private static void AddClaims(UntrustedClaimsToken token, Dictionary<string, object> claims, string source)
        {
            foreach (var claim in claims)
            {
                if (token.Plain.ContainsKey(claim.Key))
                {
                    Log.Warn($"The {source} claim '{claim.Key}' is ignored, a claim with that name already exists.");
                    continue;
                }

                token.AddClaim(claim.Key, claim.Value);
            }
        }
    }
}
