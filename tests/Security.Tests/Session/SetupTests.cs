using System.Net;
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.Session;

public class SetupTests
{
    [Fact]
    public void StoredProfileIsRestoredAndSelectedAtStartThenRemovedWithItsCredentials()
    {
        using var env = new TempSetup(approved: true);
        var stored = TempSetup.Profile("Office", collective: "ab12");
        env.Setup.StoreProfile(stored);
        env.Storage.StoreCredentials(new Credentials("alice", "pw"), stored.ExtractedId);

        // A fresh start on the same folder: the profile comes back from its JSON, its session is queued and selected.
        var sessions = new SessionCollection();
        var setupLogic = new SetupLogic(new Setup(env.Settings, env.Storage, sessions), env.Settings,
            () => throw new InvalidOperationException("no controller"));
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        Assert.True(sessions.HasQueuedSessionAdditions());
        Assert.True(sessions.TryDequeueSessionSelection(out var restored));
        Assert.Equal(stored.ExtractedId, env.Settings.Profile);
        Assert.Equal(("Office", "ab12", "corp", new Uri("https://vpn.example.com:8443")), (restored.Name,
            restored.ConfiguringCollective, restored.IdentityProvider.Name, restored.ControllerUrl.Url));
        Assert.IsType<CredentialProvider>(restored.IdentityProvider);

        setupLogic.RemoveProfileAsync(restored);
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        Assert.Empty(env.Storage.FetchProfileIds());
        Assert.Null(env.Storage.FetchCredentials(stored.ExtractedId));
    }

    [Fact]
    public void UserApprovalIsPersisted()
    {
        using var env = new TempSetup();
        var setupLogic = env.NewSetupLogic();

        var approval = setupLogic.AcceptUserApprovalAsync();
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        Assert.True(approval.IsCompleted);
        Assert.True(new FileSettingsManager(env.Dir.FullName).HasUserApproval);
    }

    // The collective's configuration keeps its profile "Office" (new priority), drops "Lab", leaves the user's own.
    [Fact]
    public void CollectiveConfigurationUpdatesAndRemovesItsProfiles()
    {
        using var env = new TempSetup(approved: true);
        env.Setup.StoreProfile(TempSetup.Profile("Office", collective: "ab12"));
        env.Setup.StoreProfile(new Profile("Lab", new(new Uri("https://lab.example.com"), null), "ab12",
            new CredentialProvider { Name = "corp" }) { ConfiguringCollective = "ab12" });
        env.Setup.StoreProfile(new Profile("Home", new(new Uri("https://home.example.org"), null), "ef56",
            new CredentialProvider { Name = "corp" }));
        var setupLogic = env.NewSetupLogic();
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());
        var settings = new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles = [new ProfileContract { Name = "Office", Priority = 5, Url = TempSetup.Link("""{"identityProviderName":"corp"}""") }]
        };

        setupLogic.HandleProfileConfiguration(settings, new ConfiguringCollectiveIdentifier("ab12", "vpn.example.com"), true);
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        var profiles = env.Setup.FetchAllProfiles().ToDictionary(profile => profile.Name);
        Assert.Equal(["Home", "Office"], profiles.Keys.Order());
        Assert.Equal((5, "ab12"), (profiles["Office"].Priority, profiles["Office"].ConfiguringCollective));
        Assert.Equal(["ab12"], env.Settings.ProfilesControlledByAdminCollectives);
    }

    // The collective names the user's own profile (same controller and identity provider) "Corp": it takes that profile over.
    [Fact]
    public void CollectiveConfigurationOfTheUsersProfileUnderAnotherNameReplacesIt()
    {
        using var env = new TempSetup(approved: true);
        var own = TempSetup.Profile("Office");
        env.Setup.StoreProfile(own);
        env.Storage.StoreCredentials(new Credentials("alice", "pw"), own.ExtractedId);
        env.Setup.StoreProfile(new Profile("Home", new(new Uri("https://home.example.org"), null), "ef56",
            new CredentialProvider { Name = "corp" }));
        var setupLogic = env.NewSetupLogic();
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());
        var settings = new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles = [new ProfileContract { Name = "Corp", Url = TempSetup.Link("""{"identityProviderName":"corp"}""") }]
        };

        setupLogic.HandleProfileConfiguration(settings, new ConfiguringCollectiveIdentifier("ab12", "vpn.example.com"), true);
        setupLogic.Process(Time.GetTimeInSecondsSinceStart());

        var profiles = env.Setup.FetchAllProfiles().ToDictionary(profile => profile.Name);
        Assert.Equal(["Corp", "Home"], profiles.Keys.Order());
        Assert.Equal((own.ExtractedId, "ab12"), (profiles["Corp"].ExtractedId, profiles["Corp"].ConfiguringCollective));
        Assert.NotNull(env.Storage.FetchCredentials(own.ExtractedId));
    }

    [Fact]
    public void NoIntroMessageIsLoadedAtStartSoThatTheNextSettingKeepsIt()
    {
        using var env = new TempSetup();
        env.Settings.NoIntroMessage = true;
        var logic = new LogicFactory(new AppConfiguration(env.Settings, env.Storage),
            new TcpTextCommunicationFactory(new IPEndPoint(IPAddress.Loopback, 9)), new NullVersionUpdateLogic(), ClientType.Full);

        logic.StatusProvider.SetAutoSaml(true);

        Assert.True(new FileSettingsManager(env.Dir.FullName).NoIntroMessage);
    }
}
