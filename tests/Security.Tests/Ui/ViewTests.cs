using System.Reflection;
using System.Runtime.CompilerServices;
using Security.Tests.Session;
using Shared.Client;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Ui;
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
        // AppSettings' constructor asks the native library; the view only reads its setup.
        var appSettings = (AppSettings)RuntimeHelpers.GetUninitializedObject(typeof(AppSettings));
        typeof(AppSettings).GetField("<Setup>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(appSettings, env.Setup);
        var statusProvider = new StatusProvider(env.NewSetupLogic(),
            new LogPackageHandler(env.Settings, new NullSystemInformationProvider()), env.Settings, env.Storage,
            new NullSystemInformationProvider(), appSettings, env.Sessions);
        if (hasSession)
        {
            var session = FakeSession.Create(s => (s.Profile, s.Status) = (TempSetup.Profile("Office"), status));
            env.Sessions.SessionLogics.Add(session);
            env.Sessions.CurrentSessionLogic = session;
        }

        Assert.Equal(view, statusProvider.GetView());
    }
}
