using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider;
using Shared.Utility.Json;
using Xunit;

namespace Security.Tests.ClaimsApps;

public class ClientAppLogicTests
{
    private class OneSite(IClientAppSourceProvider source) : IClientAppSourcesProvider
    {
        public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
        {
            sources = [source];
            return source.SourceChanged;
        }
    }

    private class NoRemedies : IUserActionInteractionProvider
    {
        public Task CreateUserInteractionAsync(IConsumable consumable, IUserActionEndListener listener, ConsumableProperties props) => throw new NotSupportedException();
        public Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> consumables, IUserActionEndListener listener, ConsumableProperties props) => throw new NotSupportedException();
        public void TryRemoveExisting() { }
    }

    // A gateway's app-update becomes an App Shortcut; triggering it opens its URL unless the gateway blocks the app. An app
    // with an entry whose URL is not valid is skipped whole.
    [Theory]
    [InlineData("Available", true)]
    [InlineData("Blocked", false)]
    public async Task AppUpdateBecomesShortcutAndTriggerOpensIt(string status, bool available)
    {
        var apps = """
            {"Web":{"displayName":"Web","status":"STATUS","appData":{"name":"","description":"Intranet",
             "groupName":"Tools","url":"https://intra.example","colorCode":5}},
             "Bad":{"displayName":"Bad","status":"Available","appData":{"name":"","url":"no url"}},
             "Mixed":{"displayName":"Mixed","status":"Available","appDatas":[{"name":"ok","url":"https://ok.example"},{"name":"bad","url":"no url"}]}}
            """.Replace("STATUS", status).ToObject<Dictionary<string, AppContract>>();
        var source = new ClientAppSource("site1") { IsOnline = true };
        source.ClientApps = ClientAppParser.ParseSiteApps("site1", new AppsContract { Apps = apps });
        var actionCenter = new ActionCenter(new WebShortcutHandler());
        string? opened = null;
        actionCenter.OnSendWeblink += url => opened = url;
        using var logic = new ClientAppLogic(actionCenter, new TokenProvider(), new OneSite(source), new NoRemedies());

        await logic.ProcessAsync();
        actionCenter.AppTriggered("Web");

        var shortcut = Assert.Single(actionCenter.AppShortcutStore.GetShortcuts());
        Assert.Equal(("Web", "site1", available), (shortcut.Id, shortcut.SiteName, shortcut.IsAvailable));
        Assert.Equal(available ? "https://intra.example" : null, opened);
    }
}
