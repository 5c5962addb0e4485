/*
 * Acts as the headless client's config handler and also answers its prompts without user
 * interaction. It subscribes to network, consumer-action, suspend/resume and setup-result events.
 * It tracks the last error and whether a new config is being applied, and turns these into status
 * text. Login prompts with errors are held on a shared BlockingTimeout before being resubmitted.
 * Reload, network changes and suspend/resume cancel or reset that timeout. Dispose unsubscribes
 * every handler and sets _stopRunning so a pending login is not resubmitted.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Client.App.Interfaces;
using Shared.Extensions;
using Shared.Service.Exceptions;
using ProviderActions = Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Service;

public class ServiceUiHandler : ServiceConfigHandler, IDisposable
{
    /// <summary>
    /// Constructed with 60000. A wait on it in HandleLoginAction delays resubmitting a failed
    /// login. Cancel is followed by Reset wherever the wait should end early.
    /// </summary>
    private readonly BlockingTimeout _timeout = new(60000);

    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configurationManager;
    private readonly IPlatformTools _platformTools;
    private string _lastError;
    /// <summary>
    /// While set, GetError hides _lastError and an idle connection reports "Applying new config".
    /// </summary>
    private bool _newConfigReceived;

    /// <summary>
    /// Comes from the platform tools, not from the StatusProvider. The StatusProvider's own
    /// Suspended flag only selects the policy message in GetConnectionStatus.
    /// </summary>
    public override bool Suspended => !_platformTools.ShouldIBeRunning;
    private bool _stopRunning;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configurationManager, IPlatformTools platformTools) : base(statusProvider)
    {
        _statusProvider = statusProvider;
        _configurationManager = configurationManager;
        _platformTools = platformTools;
        NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
        _statusProvider.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
        _statusProvider.OnSuspendOrResume += HandleSuspendOrResume;
        _statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
    }

    public void Dispose()
    {
        _stopRunning = true;
        NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        _statusProvider.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
        _statusProvider.OnSuspendOrResume -= HandleSuspendOrResume;
        _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;

        _timeout.Dispose();
    }

    /// <summary>
    /// Clears the error and collective-controlled profiles, marks a new config as pending, then
    /// starts setup retrieval without awaiting it. The timeout is cancelled and reset last, so a
    /// login waiting in HandleLoginAction ends its wait and resubmits.
    /// </summary>
    public override void Reload()
    {
        Log.Info("Reloading configuration.");
        _configurationManager.ReloadConfiguration();
        _lastError = null;
        _newConfigReceived = true;
        _statusProvider.ProfilesControlledByAdminCollectives = [];
        _statusProvider.ClearProfiles();
        _statusProvider.SetupLogic.RetrieveSetupAsync();
        _timeout.Cancel();
        _timeout.Reset();
    }

    protected override string GetConnectionStatus()
    {
        // Platform suspension takes precedence over every connection status.
        if (Suspended)
            return "Suspended. Full Client is currently connected.";
        return _statusProvider.ConnectionStatus switch 
        {
            ConnectionStatus.Idle when _newConfigReceived => "Applying new config",
            ConnectionStatus.Idle => "Waiting for configuration",
            ConnectionStatus.NoneConnected => "Connected to 0 gateways.",
            ConnectionStatus.PartiallyConnected => "Connected to some gateways but not all.",
            _ => _statusProvider.Suspended
                     ? "Suspended on this network due to administrative policies"
                     : _statusProvider.ConnectionStatus.ToString(),
        };
    }

    public void RequestLogout()
    {
        // Idle or already disconnecting connections are left alone, so repeated logout requests
        // are harmless.
        if (_statusProvider.ConnectionStatus is ConnectionStatus.Idle or ConnectionStatus.Disconnecting)
            return;
        _statusProvider.Logout(false);
    }

    protected override string GetError() => _newConfigReceived ? null : _lastError;

    /// <summary>
    /// Records the setup's error message and clears the new-config flag, so GetError starts
    /// reporting it and status stops saying a config is being applied.
    /// </summary>
    private void HandleInitializeSetupResult(string errorMessage)
    {
        _configurationManager.ReloadConfiguration(); // hands the configuration on to the profile just set up
        _lastError = errorMessage;
        _newConfigReceived = false;
    }
    
    private void ConsumerActionsUpdated()
    {
        var pendingActions = _statusProvider.GetPendingConsumerActions();
        if (pendingActions is null || pendingActions.Count == 0)
            return;
        // Only the first pending action is checked for a login prompt.
        if (pendingActions.First() is ProviderActions.ILoginAction loginAction)
        {
            HandleLoginAction(loginAction);
        }

        foreach (var action in pendingActions.Where(action => action is ProviderActions.RenewCertificateAction
                     or ProviderActions.RenewCredentialsAction))
        {
            // Renewal actions whose ErrorMessage has an error are submitted. The others trigger a
            // logout.
            if (action.ErrorMessage.HasError())
                action.Submit();
            else
                _statusProvider.Logout(false);
        }
    }

    private void HandleSuspendOrResume()
    {
        // Stale errors and the new-config flag are cleared only when the connection is not idle.
        // The timeout is reset in either case.
        if (_statusProvider.ConnectionStatus != ConnectionStatus.Idle)
        {
            _lastError = null;
            _newConfigReceived = false;
        }
        _timeout.Reset();
    }
    
    private void HandleLoginAction(ProviderActions.ILoginAction loginAction)
    {
        // Skipped while authentication is already running or after Dispose.
        if (loginAction.Authenticating|| _stopRunning)
        {
            Log.Debug("Nothing to do");
            return;
        }
        _lastError = loginAction.ErrorMessage?.Message;
        try
        {
            // With no error, the config manager answers the prompt directly and nothing waits. A
            // ProviderNotSupportedException from that call becomes the recorded error and falls
            // through to the wait path.
            if (_lastError is null)
            {
                loginAction.ServiceResponse(_configurationManager);
                return;
            }
        }
        catch (ProviderNotSupportedException e)
        {
            Log.Warn(e.Message);
            _lastError = e.Message;
        }

        try
        {
            // Clearing the flag makes the error visible through get-status during the wait.
            _newConfigReceived = false;
            _timeout.Timeout();
        }
        catch (OperationCanceledException)
        {
            Log.Debug("Timeout was cancelled");
            // A cancellation during Dispose ends here. Any other cancellation goes on to resubmit
            // at once.
            if (_stopRunning)
                return;
        }

        loginAction.SubmitWithLinks(true);
    }

    /// <summary>
    /// An address change ends any pending login wait early and restarts the timeout.
    /// </summary>
    private void HandleNetworkAddressChanged(object sender, EventArgs eventArgs)
    {
        _timeout.Cancel();
        _timeout.Reset();
    }
}
