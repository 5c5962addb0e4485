/*
 * Builds and refreshes the device claims token that DeviceClaimsUpdated listeners receive.
 * StartDeviceClaimsUpdateAsync is the entry point: it renews the base claims through
 * DeviceClaimCollector, then resolves on-demand claims either synchronously from the claim
 * provider or by running device scripts in parallel under a timeout, and finally adds profile and
 * settings claims. Script sources come from PrepareDeviceScripts, which maps each script name to a
 * task that either is already complete or waits for a background download. Updates are serialized
 * by a semaphore, and listeners are notified only when the new token differs from the previous
 * one.
 */
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.DeviceClaims;
public class DeviceClaimsHandler(Logic.Components.Setup.Setup setup, AppConfiguration appConfig, ClientType clientType) : Interfaces.IDeviceClaimsHandler, Logic.Provider.Interfaces.IDeviceClaimsTokenConsumer
{
    private readonly Interfaces.ISystemInformationProvider _systemInformationProvider = appConfig.SystemInformationProvider;
    private readonly Interfaces.IOnDemandClaimProvider _onDemandClaimProvider = appConfig.DemandClaimProvider;
    private readonly Interfaces.IDeviceScriptHandler _deviceScriptHandler = appConfig.DeviceScriptHandler;
    private readonly ISettingsManager _settingsManager = appConfig.SettingsManager;
    /// <summary>
    /// A count of one admits a single update at a time, so concurrent callers queue instead of
    /// interleaving writes to the token.
    /// </summary>
    private readonly SemaphoreSlim _deviceClaimLock = new(1, 1);
    /// <summary>
    /// Set after the first failure, so only the first failure of this instance logs a stack trace
    /// and later failures log just the message.
    /// </summary>
    private bool _stacktracePrinted;

    public Tokens.DeviceClaimsToken DeviceClaimsToken { get; private set; } = new Tokens.DeviceClaimsToken();
    public void CleanUp()
    {
        // Resets to an empty token without raising DeviceClaimsUpdated.
        DeviceClaimsToken = new Tokens.DeviceClaimsToken();
    }

    public void AddReasonClaim(string claimSuffix, string value)
    {
        DeviceClaimsToken.AddReasonClaim(claimSuffix, value);
        // Listeners are notified on every call, even when the value did not change.
        NotifyOnDeviceClaimsUpdated(DeviceClaimsToken);
    }

    public event Action? DeviceClaimsNeedUpdate;
    public event Logic.Provider.Interfaces.DeviceClaimsUpdated? DeviceClaimsUpdated;

    /// <summary>
    /// Exceptions are logged and swallowed, so callers never see a failed update, and the script
    /// handler is cleaned up on both success and failure.
    /// </summary>
    public virtual async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        try
        {
            await UpdateDeviceClaimsAsync(DeviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
        }
        catch (Exception exception)
        {
            Log.Error("Device claim update failed '" + exception.Message + "'");
            if (!_stacktracePrinted)
            {
                Log.Error(exception.StackTrace);
                _stacktracePrinted = true;
            }
        }
        finally
        {
            _deviceScriptHandler.CleanUp();
        }
    }

    protected async Task UpdateDeviceClaimsAsync(Tokens.DeviceClaimsToken oldDeviceClaimsToken, List<OnDemandClaimContract>? onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        await _deviceClaimLock.WaitAsync();
        Tokens.DeviceClaimsToken newDeviceClaimsToken;
        bool hasNewClaims;
        try
        {
            // A null baseline counts as an empty token, so a first update still has something to
            // compare against.
            oldDeviceClaimsToken ??= new Tokens.DeviceClaimsToken();
            var deviceClaimsToken = DeviceClaimCollector.RenewAndMigrateClaims(_systemInformationProvider, oldDeviceClaimsToken, clientType);
            newDeviceClaimsToken = await RetrieveNewDeviceClaimsTokenAsync(deviceClaimsToken, onDemandClaims, deviceScriptChecksums, downloadFunction);
            AddSpaKeyAndProfileClaims(newDeviceClaimsToken);
            newDeviceClaimsToken.AddClaim("PPModeEnabled", _settingsManager.ProtectionProfileMode);
            newDeviceClaimsToken.AddClaim("deviceScriptsDisabled", _settingsManager.AreScriptsDisabled);
            DeviceClaimsToken = newDeviceClaimsToken;
            // The comparison runs against the caller's baseline, so listeners fire only on a real
            // change.
            hasNewClaims = !oldDeviceClaimsToken.Equals(newDeviceClaimsToken);
        }
        finally
        {
            _deviceClaimLock.Release();
        }
        // Notifying after Release means a handler that starts another update waits on the
        // semaphore instead of deadlocking, since SemaphoreSlim is not reentrant.
        if (hasNewClaims)
            NotifyOnDeviceClaimsUpdated(newDeviceClaimsToken);
    }
    
    private void AddSpaKeyAndProfileClaims(Tokens.DeviceClaimsToken token)
    {
        var runProfile = setup?.SelectedProfile;
        if (runProfile != null)
        {
            // Falls back to the built-in SPA name when the selected profile's controller URL
            // carries no SPA.
            var spaKey = runProfile.ControllerUrl.Spa != null ? runProfile.ControllerUrl.Spa.Name : Client.Spa.SpaConfig.BuiltIn().Name;
            token.AddClaim("spaKey", spaKey);
            token.AddClaim("profileName", runProfile!.Name);
        }
        // Always added; an empty list results when setup or its Profiles is null.
        token.AddClaim("profileHostnames", new Base.Types.ComparableList((setup?.Profiles ?? [])?.Select(profile => profile.ControllerUrl.Url.Host).ToList()));
    }

    private async Task<Tokens.DeviceClaimsToken> RetrieveNewDeviceClaimsTokenAsync(Tokens.DeviceClaimsToken deviceClaimsToken, List<OnDemandClaimContract>? onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        var runDeviceScripts = CanRunDeviceScripts();
        var scriptMap = new Dictionary<string, Task<string?>>();
        // With scripts allowed but no checksums, scriptMap stays empty, so every runScript claim
        // ends in the "Failed to execute" warning below.
        if (runDeviceScripts && deviceScriptChecksums is not null && deviceScriptChecksums.Count > 0)
        {
            scriptMap = PrepareDeviceScripts(deviceScriptChecksums, downloadFunction);
        }
        var runScriptTimeout = 0;
        Log.Info("Processing on-demand claims.");
        // The timeout is in milliseconds and bounds both each script run and the overall wait for
        // all scripts.
        runScriptTimeout = _settingsManager.TimeoutSettings.RunScriptTimeout;
        // Copying lets the loop clear and replace its work list without touching the caller's
        // list.
        var claimsToProcess = new List<OnDemandClaimContract>(onDemandClaims ?? Enumerable.Empty<OnDemandClaimContract>());
        // Normally runs once; it repeats only when a sleep is detected during the wait, with the
        // unfinished claims refilled below.
        while (claimsToProcess.Any())
        {
            var taskIdClaimNameMap = new Dictionary<int, string>();
            var tasks = new List<Task>();
            // This is used to restart the process in case of a sleep event
            using var sleepTimer = new Implementations.TimingMonitor();
            sleepTimer.Start();
            using var cts = new CancellationTokenSource();
            foreach (var claim in claimsToProcess ?? [])
            {
                // Non-script claims are resolved synchronously through the provider, and a null
                // value adds no claim.
                if (claim.Command != "runScript")
                {
                    var claimValue = DeviceClaimCollector.GetOnDemandClaimValue(_onDemandClaimProvider, claim);
                    if (claimValue != null)
                    {
                        deviceClaimsToken.AddClaim(claim.ClaimName, claimValue);
                    }
                    continue;
                }
                var scriptName = claim.Parameters["name"];

                if (!runDeviceScripts)
                {
                    Log.Info($"Skipping device script '{scriptName}' because Client is running in elevated mode or has device scripts disabled.");
                    continue;
                }

                if (!scriptMap.ContainsKey(scriptName))
                {
                    Log.Warn($"Failed to execute script '{scriptName}'.");
                    continue;
                }
                var task = RunDeviceScriptAsync(deviceClaimsToken, runScriptTimeout, claim, scriptMap, scriptName, cts.Token);
                tasks.Add(task);
                // Task ids are recorded so that unfinished tasks can be traced back to their claim
                // names after a timeout.
                taskIdClaimNameMap[task.Id] = claim.ClaimName;
            }
            // Clearing ends the loop unless the sleep branch refills the list.
            claimsToProcess!.Clear();
            if (tasks.Count > 0)
            {
                using var oneShot = new CancellationTokenSource(runScriptTimeout);
                try
                {
                    // WaitAsync only stops waiting at the timeout; the scripts keep running until
                    // cts is cancelled further down.
                    await Task.WhenAll(tasks).WaitAsync(oneShot.Token);
                    Log.Info("All on-demand device scripts completed successfully.");
                }
                catch (OperationCanceledException)
                {
                    if (sleepTimer.SleepDetected())
                    {
                        var taskNames = tasks.Where(task => !task.IsCompleted).Select(task => taskIdClaimNameMap[task.Id]).ToHashSet();
                        Log.Warn($"Sleep detected. Restarting the following claims: {string.Join(", ", taskNames)}.");
                        // Example: for claims A, B and C where only B is unfinished when a sleep
                        // is detected, the next round processes just B. The claims come from the
                        // original list matched by ClaimName, so every claim sharing that name is
                        // included.
                        claimsToProcess = onDemandClaims!.Join(taskNames, claim =>  claim.ClaimName, taskName => taskName, (claim, _) => claim).ToList();
                    }
                    else
                    {
                        // Outputs from scripts that already finished stay in the token; unfinished
                        // ones are cancelled below and add nothing.
                        Log.Warn($"Not all on-demand device scripts are complete after {runScriptTimeout} milliseconds.");
                    }
                }
                sleepTimer.Stop();
                // Signals the still-running script tasks to stop before the next round or the
                // return.
                await cts.CancelAsync();
            }
        }
        return deviceClaimsToken;
    }

    protected virtual bool CanRunDeviceScripts()
    {
        // A null setup counts as scripts being enabled.
        var scriptsDisabled = setup?.AreScriptsDisabled ?? false;
        // Scripts are refused for service client types, when the process is elevated, or when
        // setup disables them.
        return !DeviceClaimCollector.IsServiceType(clientType)
               && !_systemInformationProvider.IsElevated()
               && !scriptsDisabled;
    }

    private async Task RunDeviceScriptAsync(Tokens.DeviceClaimsToken deviceClaimsToken, int runScriptTimeout, OnDemandClaimContract onDemandClaim, Dictionary<string, Task<string?>> scriptTasks, string scriptName, CancellationToken cancellationToken)
    {
        try
        {
            onDemandClaim.Parameters.TryGetValue("args", out var runScriptClaimValue);
            // The handler receives the timeout and the token, so the run ends once the timeout
            // passes or cts is cancelled.
            var outputValue = await _deviceScriptHandler.RunDeviceScriptAsync(scriptTasks[scriptName]!, runScriptClaimValue, runScriptTimeout, cancellationToken);
            // A null or empty output adds no claim.
            if (!string.IsNullOrEmpty(outputValue))
            {
                deviceClaimsToken.AddClaim(onDemandClaim.ClaimName, outputValue);
            }
        }
        catch (Exception exception)
        {
            // Failures, cancellation included, are logged and swallowed so that one script cannot
            // fault the shared wait.
            Log.Warn("Run script '" + scriptName + "' has failed. Reason: "+ exception.Message);
        }
    }

    private Task CreateDownloadScriptsTaskAsync(Dictionary<string, string> scriptsToDownload, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction) 
    {
        // We need to spin a new task, as we want to install the scripts and
        // at the same time execute the already downloaded scripts.
        var downloadTask = Task.Run(() => downloadFunction.Invoke(scriptsToDownload.Keys));
        return _deviceScriptHandler.SaveScriptsAsync(downloadTask);
    }

    private Dictionary<string, Task<string?>> PrepareDeviceScripts(List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        Task? downloadTask = null;
        // Names that need downloading are returned, and the strings for scripts already present
        // come back in scriptsWithOutput.
        var scriptsToDownload = _deviceScriptHandler.CheckScripts(deviceScriptChecksums, out var scriptsWithOutput);

        if (downloadFunction != null && scriptsToDownload.Count > 0)
        {
            Log.Info("Downloading device scripts: " + scriptsToDownload.Keys.ToArrayString());
            downloadTask = CreateDownloadScriptsTaskAsync(scriptsToDownload, downloadFunction);
        }

        var scriptMap = new Dictionary<string, Task<string?>>();

        foreach (var deviceScript in deviceScriptChecksums)
        {
            // With NotOnFaulted, a faulted download or save cancels this continuation, so awaiting
            // it throws and RunDeviceScriptAsync logs the script as failed.
            if (scriptsToDownload.ContainsKey(deviceScript.Name) && downloadTask is not null)
            {
                scriptMap.Add(deviceScript.Name, downloadTask.ContinueWith((_) => scriptsToDownload[deviceScript.Name], CancellationToken.None, TaskContinuationOptions.NotOnFaulted, TaskScheduler.Default));
            }
            else if (scriptsWithOutput is not null && scriptsWithOutput.TryGetValue(deviceScript.Name, out var output))
            {
                scriptMap.Add(deviceScript.Name, Task.FromResult(output));
            }
        }
        return scriptMap;
    }

    private void NotifyOnDeviceClaimsUpdated(Tokens.DeviceClaimsToken deviceClaimsToken)
    {
        // Handlers run synchronously on the calling thread.
        DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
    }

    protected void NotifyOnDeviceClaimsNeedUpdate()
    {
        // Protected so that derived classes can ask listeners to start a new update.
        DeviceClaimsNeedUpdate?.Invoke();
    }
}
