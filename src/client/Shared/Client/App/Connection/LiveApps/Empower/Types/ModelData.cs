/*
 * Mutable snapshot of the state the live app is rendered from. The view and session fields are set
 * when a state send builds the object. App settings, controller settings, the help URL and the
 * profile selection flag are read from the status provider each time they are accessed, so they
 * always show its current values. IsLoggedIn sorts view types into logged-in and logged-out.
 */
using Shared.Extensions;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

public class ModelData
{
    private readonly StatusProvider _statusProvider;

    public ModelViewType View;

    public SessionDetailsContract SessionDetails;
    public List<IUserAction> UserActions;
    public List<Vpn.Site> Sites;
    public List<AppShortcut> AppShortcuts;
    public List<Tokens.SiteEntitlements> SiteEntitlements;

    public ModelData(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;

        // Defaults to the setup view with empty collections, so a fresh snapshot never exposes
        // null lists unless a caller sets one.
        View = ModelViewType.Setup;
        SessionDetails = new SessionDetailsContract();
        UserActions = [];
        Sites = [];
        AppShortcuts = [];
        SiteEntitlements = [];
    }

    public AppSettings AppSettings => _statusProvider.AppSettings;
    public ControllerDefinedClientSettings ClientSettings => _statusProvider.ClientSettings;
    public string HelpUrl => _statusProvider.HelpUrl;
    public bool ProfileSelectionOngoing => _statusProvider.ProfileSelectionOngoing;

    public static bool IsLoggedIn(ModelViewType type)
    {
        // Only the four connection views count as logged in; Setup, Login and any other value
        // count as logged out.
        return type switch
        {
            ModelViewType.Connecting => true,
            ModelViewType.Connected => true,
            ModelViewType.NoneConnected => true,
            ModelViewType.PartiallyConnected => true,
            ModelViewType.Setup => false,
            ModelViewType.Login => false,
            _ => false,
        };
    }
}
