using Security.Tests.Session;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.Ui;

public class ViewTests
{
    // Setup while no session exists or the user has not approved yet; else the view of the session's status.
    [Theory]
    [InlineData(false, true, ConnectionStatus.Idle, ModelViewType.Setup)]
    [InlineData(true, false, ConnectionStatus.Connected, ModelViewType.Setup)]
    [InlineData(true, true, ConnectionStatus.Idle, ModelViewType.Login)]
    [InlineData(true, true, ConnectionStatus.Connecting, ModelViewType.Connecting)]
    [InlineData(true, true, ConnectionStatus.Connected, ModelViewType.Connected)]
    [InlineData(true, true, ConnectionStatus.Disconnecting, ModelViewType.Disconnecting)]
    public void GetViewFollowsSetupAndSession(bool hasSession, bool approved, ConnectionStatus status, ModelViewType view)
    {
        using var env = new TempSetup(approved);
        var statusProvider = env.NewStatusProvider();
        if (hasSession)
        {
            var session = FakeSession.Create(s => (s.Profile, s.Status) = (TempSetup.Profile("Office"), status));
            env.Sessions.SessionLogics.Add(session);
            env.Sessions.CurrentSessionLogic = session;
        }

        Assert.Equal(view, statusProvider.GetView());
    }

    // The web status follows the current session's details, also for a UI that subscribes after the session was set.
    [Fact]
    public void WebStatusReachesASubscriberThatCameAfterTheSession()
    {
        using var env = new TempSetup(approved: true);
        var statusProvider = env.NewStatusProvider();
        var session = FakeSession.Create(s => s.Profile = TempSetup.Profile("Office"));
        env.Sessions.CurrentSessionLogic = session;
        var updates = 0;
        statusProvider.OnWebStatusUpdated += () => updates++;

        session.SessionDetailsHandler.CleanUp();

        Assert.Equal(1, updates);
    }

    // An app shortcut offered on several sites, none of them connected, is shown once: the entry of its primary site.
    [Fact]
    public void AppShortcutOfSeveralSitesShowsThePrimarySitesEntry()
    {
        using var env = new TempSetup(true);
        var entitlement = new Entitlement { Name = "Apps", PrimarySite = "Site A" };
        var statusProvider = env.NewStatusProvider();
        statusProvider.SessionCollectionLogic = new SessionCollectionLogic(null!, env.Sessions, null!);
        var model = new ModelData(statusProvider)
        {
            AppShortcuts = [Shortcut("Site B"), Shortcut("Site A")],
            SiteEntitlements = [new SiteEntitlements("Site B", [entitlement]), new SiteEntitlements("Site A", [entitlement])]
        };

        var shortcut = Assert.Single(new ConnectedView(env.Setup).GetContract(model).AppShortcuts);
        Assert.Equal(("Site A", null), (shortcut.SiteName, shortcut.PrimarySiteName));

        static AppShortcut Shortcut(string site) => new() { Id = "Apps-Wiki", Name = "Wiki", EntitlementName = "Apps", SiteName = site };
    }
}
