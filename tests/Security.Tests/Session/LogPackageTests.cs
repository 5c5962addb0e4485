using System.IO.Compression;
using Shared.Client;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Xunit;

namespace Security.Tests.Session;

public class LogPackageTests
{
    private class LogFolder(string path) : NullSystemInformationProvider, ISystemInformationProvider
    {
        public IEnumerable<(string path, string name)> GetLogPaths() => [(path, "logs")];
    }

    [Fact]
    public void SaveLogsPacksLogsSessionFilesAndSettingsWithoutTheProfileLink()
    {
        using var env = new TempSetup();
        var logs = env.Dir.CreateSubdirectory("logs");
        File.WriteAllText(Path.Combine(logs.FullName, "client.log"), "a log line");
        var link = TempSetup.Link("""{"spa":{"name":"k","key":"very-secret-spa-key"}}""");
        env.Settings.ControllerUrl = new Uri(link);
        var handler = new LogPackageHandler(env.Settings, new LogFolder(logs.FullName));
        handler.OnSaveLogs += folder =>
        {
            File.WriteAllText(Path.Combine(folder, "entitlements.json"), "[]");
            return new AppShortcutStore();
        };

        var zipPath = handler.SaveLogs();
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            Assert.Equal(["app-shortcuts.json", "entitlements.json", "logs/client.log", "settings.json", "system-information.json"],
                zip.Entries.Select(entry => entry.FullName).Order());
            using var settings = new StreamReader(zip.GetEntry("settings.json")!.Open());
            Assert.DoesNotContain(link[^30..], settings.ReadToEnd());
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    [Fact]
    public void TwoPackagesInOneSecondGetTwoNames()
    {
        using var env = new TempSetup();
        var handler = new LogPackageHandler(env.Settings, new LogFolder(env.Dir.CreateSubdirectory("logs").FullName));

        var (first, second) = (handler.SaveLogs(), handler.SaveLogs());

        File.Delete(first);
        File.Delete(second);
        Assert.NotEqual(first, second);
    }
}
