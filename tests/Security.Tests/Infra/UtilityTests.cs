using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;
using Shared.Utility.Json;
using Xunit;

namespace Security.Tests.Infra;

public class UtilityTests
{
    [Fact]
    public void FileLogReplacesASymlinkInsteadOfWritingThroughIt()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var victim = Path.Combine(folder, "victim");
        File.WriteAllText(victim, "keep");
        File.CreateSymbolicLink(Path.Combine(folder, "log.log"), victim);

        using (var log = new FileLog(folder))
        {
            log.Log(DateTime.Now, LogLevel.Info, "a line");
        }

        Assert.Equal("keep", File.ReadAllText(victim));
        Assert.Contains("a line", File.ReadAllText(Path.Combine(folder, "log.log")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FileLogArchivesYesterdaysLogBesideAnEarlierArchiveOfThatDay()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var yesterday = DateTime.Today.AddDays(-1);
        var archive = Path.Combine(folder, $"log-{yesterday:yyyy-MM-dd}.zip");
        ZipFile.Open(archive, ZipArchiveMode.Create).Dispose();
        File.WriteAllText(Path.Combine(folder, "log.log"), "yesterday's line\n");
        File.SetLastWriteTime(Path.Combine(folder, "log.log"), yesterday);

        using (var log = new FileLog(folder))
        {
            log.Log(DateTime.Now, LogLevel.Info, "a line");
        }

        using (var zip = ZipFile.OpenRead(archive))
        {
            Assert.Equal("yesterday's line\n", new StreamReader(zip.Entries.Single().Open()).ReadToEnd());
        }
        Assert.True(File.Exists(archive + ".bak"));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("echo", "hello", 2000, "hello")]
    [InlineData("sleep", "10", 300, null)]
    [InlineData("sh", "-c \"echo partial; exit 3\"", 2000, null)]
    public void ScriptOutputIsReturnedAndAHangingOrFailingScriptGivesNone(string file, string args, int timeoutMs, string? expected)
    {
        var watch = Stopwatch.StartNew();
        Assert.Equal(expected, ProcessExecution.RunProcessAndGetOutput(file, args, null, timeoutMs, false));
        Assert.True(watch.ElapsedMilliseconds < 4000);
    }

    [Theory]
    [InlineData("corp.example.com.", "CORP.example.com", true)]
    [InlineData("example.com", "corp.example.com", false)]
    [InlineData("corp.example.com", null, false)]
    public void TrustedDnsSuffixMatchesIgnoringCaseAndTrailingDot(string suffix, string? trusted, bool expected)
    {
        Assert.Equal(expected, new[] { "lan", suffix }.ContainsMatchingDnsSuffix(trusted, false));
    }

    [Theory]
    [InlineData("a,b", "b,a", true)]
    [InlineData("a,b", "a,c", false)]
    public void ClaimListsCompareIgnoringOrder(string first, string second, bool expected)
    {
        Assert.Equal(expected, new ComparableList(first.Split(',')).Equals(new ComparableList(second.Split(','))));
    }

    [Fact]
    public void ClaimListsAndMapsWithEqualContentFindEachOtherInASet()
    {
        Assert.Contains(new ComparableList(["b", "a"]), new HashSet<ComparableList> { new(["a", "b"]) });
        Assert.Contains(new ComparableDictionary(new() { ["a"] = 1 }), new HashSet<ComparableDictionary> { new(new() { ["a"] = 1 }) });
    }

    [Fact]
    public void EnvironmentClaimOfAServiceNamedLikeACustomOrSystemClaimLeavesTheSystemClaims()
    {
        Environment.SetEnvironmentVariable("EVSATIX_CLAIM_CUSTOM", "from environment");
        Environment.SetEnvironmentVariable("EVSATIX_CLAIM_OS", "from environment");
        try
        {
            var claims = new NullSystemInformationProvider().GetSystemClaims(ClientType.DaemonService);
            Assert.Equal("from environment", claims["custom"]);
            Assert.IsType<Os>(claims["os"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVSATIX_CLAIM_CUSTOM", null);
            Environment.SetEnvironmentVariable("EVSATIX_CLAIM_OS", null);
        }
    }

    private class TimeJumpingAnHourACall : ITimeProvider
    {
        private int _calls;
        public DateTime UtcNow => DateTime.UnixEpoch.AddHours(Interlocked.Increment(ref _calls));
    }

    [Fact]
    public void TimingMonitorStartsAgainAfterItsThreadEndedOnASleep()
    {
        using var monitor = new TimingMonitor(10, 0, new TimeJumpingAnHourACall());
        monitor.Start();
        Assert.True(SpinWait.SpinUntil(monitor.SleepDetected, 5000));
        Thread.Sleep(200); // the thread ends right after it notes the sleep
        monitor.Stop();
        monitor.Start();
    }

    [Fact]
    public void TimeAfterHoursOfRunningKeepsItsMilliseconds()
    {
        Time earlier = 36000.25;
        Time later = 36000.251;
        Assert.False(earlier >= later);
    }

    [Theory]
    [InlineData(DateTimeKind.Utc)]
    [InlineData(DateTimeKind.Unspecified)]
    [InlineData(DateTimeKind.Local)]
    public void DateWrittenWithoutSubMillisecondsReadsBack(DateTimeKind kind)
    {
        var options = new JsonSerializerOptions { Converters = { new NoFractionDateTimeConverter() } };
        var date = new DateTime(2024, 5, 6, 7, 8, 9, 123, kind);

        var read = JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(date, options), options);

        Assert.Equal((date, kind), (read, read.Kind));
    }

    public class Person
    {
        public string? FirstName { get; set; }
    }

    [Fact]
    public void ListWrittenWithCamelCaseNamesReadsBack()
    {
        Assert.Equal("Ada", new List<Person> { new() { FirstName = "Ada" } }.ToJson().ToArray<Person>()![0].FirstName);
    }
}
