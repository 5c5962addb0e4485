using System.Reflection;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Profiles.Types;
using Shared.Client.Logic.Components.Session;
using Xunit;

namespace Security.Tests.Session;

public class SessionStateTests
{
    private static SessionLogicState State(string name) => name switch
    {
        "idle" => new IdleState(null!),
        "loggingIn" => new LoggingInState(null!),
        "loggedIn" => new LoggedInState(null!, 30),
        _ => new DisconnectingState(null!)
    };

    // A session goes LoggingIn → LoggedIn → Disconnecting → LoggingIn; a logout while logging in is left to the login.
    [Theory]
    [InlineData("idle", "loggingIn", true)]
    [InlineData("loggingIn", "loggedIn", true)]
    [InlineData("loggedIn", "disconnecting", true)]
    [InlineData("disconnecting", "loggingIn", true)]
    [InlineData("loggingIn", "disconnecting", false)]
    [InlineData("loggedIn", "loggingIn", false)]
    [InlineData("disconnecting", "loggedIn", false)]
    public async Task OnlyTheSessionCycleIsAllowed(string from, string to, bool allowed)
    {
        var isValidTransition = typeof(InternalState<SessionLogic>)
            .GetMethod("IsValidTransition", BindingFlags.Instance | BindingFlags.NonPublic)!;

        Assert.Equal(allowed, isValidTransition.Invoke(State(from), [State(to)]));
        if (!allowed)
        {
            Assert.False(await State(from).DoTransitionAsync(State(to)));
        }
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
