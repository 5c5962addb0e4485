using System.Reflection;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Security.Tests.Session;

/// <summary>An <see cref="ISessionLogic"/> that only answers what the UI and the profile selection read, and keeps the idle times it is given.</summary>
public class FakeSession : DispatchProxy
{
    public Profile Profile = null!;
    public ConnectionStatus Status;
    public bool? Reachable = true;
    public DateTimeOffset UnavailableAt = DateTimeOffset.MinValue;
    public readonly List<int> IdleSeconds = new();
    private readonly SessionDetailsHandler _details = new();
    private readonly ActionCenter _actionCenter = new(new DummyShortcutHandler());

    public static ISessionLogic Create(Action<FakeSession> set)
    {
        var session = DispatchProxy.Create<ISessionLogic, FakeSession>();
        set((FakeSession)session);
        return session;
    }

    private bool? MarkUnavailable()
    {
        UnavailableAt = DateTimeOffset.UtcNow;
        return false;
    }

    private Task KeepIdleSeconds(int seconds)
    {
        IdleSeconds.Add(seconds);
        return Task.CompletedTask;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_Profile" => Profile,
        "get_ConnectionStatus" => Status,
        "get_UnavailableAt" => UnavailableAt,
        "get_SessionDetailsHandler" => _details,
        "get_ActionCenter" => _actionCenter,
        "IsControllerReachable" => Task.FromResult(Reachable == false ? MarkUnavailable() : Reachable),
        "EvaluateIdleTimeoutAsync" => KeepIdleSeconds((int)args![0]!),
        _ => null
    };
}
