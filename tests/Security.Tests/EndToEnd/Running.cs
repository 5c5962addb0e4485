using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Stubs.Controller;
using Vpnd;
using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>
/// The program (Main's composition, Program.RunAsync) in temporary folders on a free UI port, with the controller and
/// VPN driver stand-ins in-process on free ports. Everything a test waits for is bounded by <see cref="Timeout"/>.
/// </summary>
public sealed class Running : IAsyncDisposable
{
    public const string Site = "Default Site";
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(15);
    private readonly CancellationTokenSource _timeout = new(Limit), _stop = new();
    private readonly Task _program;

    // The program keeps pool threads blocked (App.RunUntilExit waits synchronously, the business-logic loop); with as
    // few workers as cores, the tests' own timeouts and awaits could wait behind them. Enough workers from the start.
    static Running()
    {
        ThreadPool.GetMinThreads(out var workers, out var completionPorts);
        ThreadPool.SetMinThreads(Math.Max(workers, 32), completionPorts);
    }

    private Running(string? mode, StandInConfig? config)
    {
        Controller = ControllerStandIn.Start(0, config);
        Vpnd = VpndStandIn.Start(0, VpndLog.Enqueue);
        (UiPort, ProxyPort, PacPort) = (FreePort(), FreePort(), FreePort());
        if (mode == "--web")
        {
            // The web client's profile link comes from the settings of its host: the UI may not add one.
            Directory.CreateDirectory(Path.Combine(Folder, "settings"));
            File.WriteAllText(Path.Combine(Folder, "settings", "settings.json"),
                new JsonObject { ["DefaultProfiles"] = new JsonArray(Controller.ProfileLink) }.ToJsonString());
        }
        var options = ProgramOptions.Parse([
            ..mode != null ? [mode] : Array.Empty<string>(), "--ui-port", UiPort.ToString(),
            "--proxy-port", ProxyPort.ToString(), "--pac-port", PacPort.ToString(),
            "--vpnd-address", $"127.0.0.1:{Vpnd.Port}", "--settings-dir", Path.Combine(Folder, "settings"),
            "--secure-dir", Path.Combine(Folder, "secure"), "--log-dir", Path.Combine(Folder, "logs"),
            "--working-dir", Path.Combine(Folder, "run")
        ]);
        _program = Task.Run(() => Program.RunAsync(options, _stop.Token));
    }

    public ControllerStandIn Controller { get; }
    public VpndStandIn Vpnd { get; }
    /// <summary>The VPN driver stand-in's lines: every message in ("&lt;- ") and out ("-&gt; ").</summary>
    public ConcurrentQueue<string> VpndLog { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("security-e2e-").FullName;
    public int UiPort { get; }

    /// <summary>The first ports that the Lite client's HTTP proxy and PAC server try.</summary>
    public int ProxyPort { get; }
    public int PacPort { get; }
    public CancellationToken Timeout => _timeout.Token;

    /// <summary>Bounds the test's waits by <paramref name="limit"/> from now instead (a job that takes longer by design).</summary>
    public void Allow(TimeSpan limit) => _timeout.CancelAfter(limit);

    public static Running Desktop(StandInConfig? config = null) => new(null, config);
    public static Running Headless(StandInConfig? config = null) => new("--headless", config);
    public static Running Web() => new("--web", null);
    public static Running Lite(StandInConfig config) => new("--lite", config);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Connects anew until the program listens.</summary>
    public async Task<T> RetryAsync<T>(Func<Task<T>> connect)
    {
        while (true)
        {
            try
            {
                return await connect();
            }
            catch (Exception e) when (e is System.Net.WebSockets.WebSocketException or SocketException && !Timeout.IsCancellationRequested)
            {
                await Task.Delay(50, Timeout);
            }
        }
    }

    /// <summary>Waits until the condition holds.</summary>
    public async Task UntilAsync(Func<bool> condition)
    {
        while (!condition())
        {
            await Task.Delay(50, Timeout);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try
        {
            await _program.WaitAsync(Limit);
        }
        finally
        {
            Vpnd.Dispose();
            await Controller.DisposeAsync();
            Directory.Delete(Folder, true);
            _timeout.Dispose();
        }
    }
}

/// <summary>Programs in one process share the static Log and the native library, so these tests run one at a time.</summary>
[CollectionDefinition("EndToEnd", DisableParallelization = true)]
public class EndToEndCollection;
