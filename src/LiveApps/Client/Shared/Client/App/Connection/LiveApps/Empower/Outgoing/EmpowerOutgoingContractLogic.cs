/*
 * Turns client status changes into outgoing contracts for the live app and hands them to the
 * contract sender. The constructor subscribes four handlers to the status provider's events, and
 * Dispose removes the same four. Weblinks, SAML links and stored settings are each wrapped in a
 * contract and passed straight on. A state request rebuilds the model snapshot from the status
 * provider and sends it as a set-model contract. A set-model contract is not sent when it
 * serializes to the same JSON as the last one sent, or when the view is Login but no login action
 * exists yet.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using System;
using System.Linq;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using ModelData = Shared.Client.App.Connection.LiveApps.Empower.Types.ModelData;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _contractSender;
    private readonly ViewContractParser _viewContractParser;
    /// <summary>
    /// Snapshot of the view and session data, replaced on every state send; the other settings are
    /// read live from the status provider through ModelData.
    /// </summary>
    private ModelData _appModel;
    /// <summary>
    /// Last set-model contract actually sent, used to suppress repeats; starts null, so the first
    /// model is always sent.
    /// </summary>
    private SetModelContract? _lastSetModelContract;
    /// <summary>
    /// Guards the compare-then-send step so two concurrent sends cannot both pass the duplicate
    /// check or update the last contract out of order.
    /// </summary>
    private readonly object _modelLock = new();
    /// <summary>
    /// Identifies this live app tab; used to drop SAML links started by another tab.
    /// </summary>
    private readonly Guid _liveAppInstance;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider,
                                        EmpowerContractSender contractSender, Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _contractSender = contractSender;
        _liveAppInstance = liveAppInstance;
        _viewContractParser = new ViewContractParser(_statusProvider.AppSettings.Setup);
        _appModel = new ModelData(_statusProvider);

        _statusProvider.OnSendWeblink += HandleWeblink;
        _statusProvider.OnSendSamlLink += HandleSamlLink;
        _statusProvider.OnSendCurrentState += HandleSendState;
        _statusProvider.OnSendStoredSettings += HandleSendStoredSettings;
    }

    /// <summary>
    /// Unsubscribes the handlers added in the constructor; until this runs the status provider
    /// keeps this object reachable and keeps calling it.
    /// </summary>
    public void Dispose()
    {
        _statusProvider.OnSendWeblink -= HandleWeblink;
        _statusProvider.OnSendSamlLink -= HandleSamlLink;
        _statusProvider.OnSendCurrentState -= HandleSendState;
        _statusProvider.OnSendStoredSettings -= HandleSendStoredSettings;
    }

    private void HandleSendStoredSettings(string blob)
    {
        var contract = new StoredSettingsContract
        {
            SecureStorage = blob,
        };
        _contractSender.SendStoredSettings(contract);
    }

    private void HandleWeblink(string url)
    {
        var contract = new WeblinkContract { Url = url };
        _contractSender.SendWeblink(contract);
    }

    private void HandleSamlLink(string url, Guid? instance)
    {
        // A null instance is treated as belonging to this tab, so only a link tagged with a
        // different instance is dropped.
        if (instance.HasValue && instance != _liveAppInstance)
        {
            Log.Debug("SAML was initiated from another tab. Ignoring.");
            return;
        }
        var contract = new WeblinkContract { Url = url };
        _contractSender.SendSamlLink(contract);
    }

    private void HandleSendState()
    {
        var sessionDetailsHandler = _statusProvider.SessionDetailsHandler;
        // Builds a new snapshot instead of changing the old one; AppShortcuts becomes null when
        // the provider has no shortcut store.
        _appModel = new ModelData(_statusProvider)
        {
            View = _statusProvider.GetView(),
            SessionDetails = sessionDetailsHandler.SessionDetails,
            UserActions = _statusProvider.GetPendingConsumerActions().GetUserActions(),
            AppShortcuts = _statusProvider.AppShortcutStore?.GetShortcuts().ToList(),
            Sites = sessionDetailsHandler.Sites,
            SiteEntitlements = sessionDetailsHandler.SiteEntitlements
        };
        SendModel();
    }

    private void SendModel()
    {
        var loginAction = _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
        // Checked before building the contract, so no work is done for a login view that has
        // nothing to show yet.
        if (_appModel is { View: ModelViewType.Login, } && loginAction is null)
        {
            // It is highly probable that the login action has not yet been set. We should skip sending the view model.
            return;
        }

        var appModel = CreateAppModel(loginAction, _appModel);
        lock (_modelLock)
        {
            // Skips the send when the new contract serializes to the same JSON as the last one
            // sent, even though each call builds a new object.
            if (CompareJson(appModel, _lastSetModelContract))
            {
                return;
            }

            _lastSetModelContract = appModel;
            _contractSender.SendSetModel(appModel);
        }
    }

    /// <summary>
    /// Contracts count as equal when they are the same reference, both null included, or when their
    /// serialized JSON strings match; exactly one null counts as different.
    /// </summary>
    private static bool CompareJson(SetModelContract? contract, SetModelContract? otherContract)
    {
        if (ReferenceEquals(contract, otherContract)) return true;
        if ((contract == null) || (otherContract == null)) return false;
        
        string jsonContract = Serializer.ToJson(contract);
        string jsonOtherContract = Serializer.ToJson(otherContract);
        return jsonContract == jsonOtherContract;
    }

    private SetModelContract CreateAppModel(ILoginAction? loginAction, ModelData model)
    {
        // With no recorded profile switch, a finished switch stamped with the current time is
        // reported instead.
        var lastProfileSwitch = model.AppSettings?.LastProfileSwitch ?? new SwitchingProfileInformation
        {
            SwitchingStatus = ProfileSwitching.Done,
            Timestamp = DateTimeOffset.Now
        };

        var appSettings = new AppSettingsDataContract
        {
            AutoStart = model.AppSettings.AutoStart,
            AutoSaml = model.AppSettings.AutoSaml,
            KeepCredentials = model.AppSettings.KeepCredentials,
            PinCaching = model.AppSettings.PinCaching,
            ClientType = model.AppSettings.ClientType.ToString(),
            IsMultiUser = model.AppSettings.IsMultiUser,
            Profiles = model.AppSettings.Setup.ProfileContracts.ToList(),
            SelectedProfile = model.AppSettings.Setup.SelectedProfile?.ExtractedId,
            LastProfileSwitch = new SwitchingProfileInformationContract
            {
                SwitchingStatus = lastProfileSwitch.SwitchingStatus,
                Timestamp = lastProfileSwitch.Timestamp
            }
        };

        var controllerSettings = UiControllerSettingsContract.FromControllerSettings(model.ClientSettings);

        return new SetModelContract
        {
            View = Enum.GetName(typeof(ModelViewType), model.View)?.ToLower()!,
            AppSettings = appSettings,
            ControllerSettings = controllerSettings,
            HelpUrl = model.HelpUrl,
            SessionDetails = new SessionDetailsContract
            {
                Connected = model.SessionDetails.Connected,
                Ip4 = model.SessionDetails.Ip4,
                Ip6 = model.SessionDetails.Ip6,
                Suspended = model.SessionDetails.Suspended,
                SuspendedByPolicy = model.SessionDetails.SuspendedByPolicy,
                Username = model.SessionDetails.Username,
                DeviceProxyEnabled = model.SessionDetails.DeviceProxyEnabled,
                RingfenceEnabled = model.SessionDetails.RingfenceEnabled,
                PortalBannerShown = _statusProvider.AppSettings.NoIntroMessage || model.SessionDetails.PortalBannerShown
            },
            ViewData = _viewContractParser.GetViewData(loginAction, model)
        };
    }

    /// <summary>
    /// Static so the login and setup views can build the same setup section from a Setup and a
    /// model snapshot.
    /// </summary>
    public static SetupContract CreateSetupContract(Setup setup, ModelData modelData)
    {
        return new SetupContract
        {
            Loading = setup.SetupIsLoading,
            UserApproval = setup.UserApproval,
            ErrorMessage = setup.ErrorMessage,
            SelectedProfile = setup.SelectedProfile?.CreateOutgoingContract(),
            ProfileSelectionOngoing = modelData.ProfileSelectionOngoing
        };
    }
}
