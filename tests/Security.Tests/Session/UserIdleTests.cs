using System.Diagnostics;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.ClientIdle;
using Xunit;

namespace Security.Tests.Session;

public class UserIdleTests
{
    // The idle sign-out reads the X server's idle time (Xvfb here): it grows without input, input (xdotool) resets it,
    // and without a display it stays 0. (-noreset: a bare Xvfb starts anew, idle 0, each time its last client leaves.)
    [Fact]
    public async Task IdleTimeOfTheXDisplayReachesTheSessionsAndInputResetsIt()
    {
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -noreset") { RedirectStandardOutput = true })!;
        var display = ":" + xvfb.StandardOutput.ReadLine();
        var previous = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        try
        {
            var provider = new LinuxSystemInformationProvider(Path.GetTempPath());
            var idleLogic = new ClientIdleLogic(provider);
            var session = FakeSession.Create(_ => { });
            await Task.Delay(2500);
            await idleLogic.ProcessAsync(0, [session]);
            await idleLogic.ProcessAsync(10, [session]);
            Assert.InRange(Assert.Single(((FakeSession)session).IdleSeconds), 2, 60);

            Process.Start(new ProcessStartInfo("xdotool", "mousemove 5 5") { Environment = { ["DISPLAY"] = display } })!.WaitForExit();
            await idleLogic.ProcessAsync(20, [session]);
            Assert.Equal(0, ((FakeSession)session).IdleSeconds[1]);

            Environment.SetEnvironmentVariable("DISPLAY", null);
            await Task.Delay(1100);
            await idleLogic.ProcessAsync(30, [session]);
            Assert.Equal(0, ((FakeSession)session).IdleSeconds[2]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", previous);
            xvfb.Kill();
        }
    }
}
