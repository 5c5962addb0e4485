using System.Net;
using Shared.Base.Types;
using Shared.Client;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Profiles.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Xunit;

namespace Security.Tests.Session;

public class SessionStateTests
{
    // A session starts logging in (it asks for credentials); a logout while logging in is left to the login: the
    // session keeps logging in rather than disconnecting, whose clean-up is for a logged-in session.
    [Fact]
    public async Task LogoutWhileLoggingInIsLeftToTheLogin()
    {
        using var env = new TempSetup(approved: true);
        var appConfig = new AppConfiguration(env.Settings, env.Storage);
        var sessions = new SessionLogicFactory(appConfig, env.NewStatusProvider(), env.Setup,
            () => new VpnDriver(new TcpTextCommunicationFactory(new IPEndPoint(IPAddress.Loopback, 9)), appConfig.PlatformTools),
            appConfig.ExternalAuthenticationHandler, new NullVersionUpdateLogic(),
            () => new DeviceClaimsHandler(env.Setup, appConfig, ClientType.Full), ClientType.Full,
            new LogPackageHandler(env.Settings, new NullSystemInformationProvider()), new OverrideSrcIpProvider());
        var profile = TempSetup.Profile("Office");
        env.Setup.StoreProfile(profile);
        env.Setup.SetProfile(profile);
        var session = await sessions.CreateAsync(profile);

        await session.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        session.Logout(removeCredentials: false);
        await session.ProcessAsync(Time.GetTimeInSecondsSinceStart());

        Assert.Equal(ConnectionStatus.Idle, session.ConnectionStatus);
        Assert.Single(session.ActionCenter.GetPendingConsumerActions().OfType<CredentialsLoginAction>());
        session.Dispose();
    }

    // Weighted profiles first (reachable, or unknown because the local network fails), then the fallback (weight 0);
    // a profile found unavailable lately is not tried; if none answers, the one unavailable the longest.
    [Theory]
    [InlineData(true, true, "A")]
    [InlineData(null, true, "A")]
    [InlineData(false, true, "B")]
    [InlineData(false, false, "C")]
    public async Task GroupSelectionPrefersReachableWeightedProfiles(bool? aReachable, bool bReachable, string expected)
    {
        var group = Guid.NewGuid();
        ISessionLogic Member(string name, int weight, bool? reachable, int minutesUnavailable) => FakeSession.Create(s =>
        {
            s.Profile = TempSetup.Profile(name);
            s.Profile.Grouping = new ProfileGrouping { GroupId = group, Weight = weight };
            s.Reachable = reachable;
            s.UnavailableAt = minutesUnavailable == 0 ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow.AddMinutes(-minutesUnavailable);
        });
        List<ISessionLogic> sessions = [Member("A", 1, aReachable, 0), Member("B", 0, bReachable, 0), Member("C", 3, true, 1)];

        var chosen = await sessions.SelectSessionLogicAsync(DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal(expected, chosen.Profile.Name);
    }
}
