using System.Diagnostics;
using System.Text.Json;
using Shared.Base.Types;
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
