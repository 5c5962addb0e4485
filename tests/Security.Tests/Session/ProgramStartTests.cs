using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Client.App;
using Xunit;

namespace Security.Tests.Session;

/// <summary>
/// Starts each program through Main's composition (Program.RunAsync) in temporary folders and checks one answer.
/// </summary>
public class ProgramStartTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task DesktopClientSendsTheSetupModelAndRejectsABadLink()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await RunAsync(["--ui-port", port.ToString()], async timeout =>
        {
            using var ui = await RetryAsync(async () =>
            {
                var webSocket = new ClientWebSocket();
                await webSocket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), timeout);
                return webSocket;
            }, timeout);
            var lines = new StringBuilder();

            await SendAsync(ui, """{"jsonrpc":"2.0","id":1,"method":"ready","params":[true,null]}""", timeout);
            var model = await ReceiveAsync(ui, lines, message => (string?)message["method"] == "setModel", timeout);
            Assert.Equal("setup", (string?)model["params"]!["view"]);

            await SendAsync(ui, """{"jsonrpc":"2.0","id":2,"method":"validateUrl","params":["not a link"]}""", timeout);
            var answer = await ReceiveAsync(ui, lines, message => (int?)message["id"] == 2, timeout);
            Assert.Equal(-10, (int?)answer["error"]?["code"]);
        });
    }

    [Fact]
    public async Task HeadlessServiceAnswersGetStatus()
    {
        await RunAsync(["--headless"], async (timeout, folder) =>
        {
            var endPoint = new UnixDomainSocketEndPoint(Path.Combine(folder, "run", "service.sock"));
            using var socket = await RetryAsync(async () =>
            {
                var unixSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await unixSocket.ConnectAsync(endPoint, timeout);
                return unixSocket;
            }, timeout);
            await using var stream = new NetworkStream(socket);
            using var reader = new StreamReader(stream);

            await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"get-status\"}\n"), timeout);
            var answer = JsonNode.Parse((await reader.ReadLineAsync(timeout))!)!;
            Assert.Equal("Waiting for configuration", (string?)answer["result"]?["status"]);
        });
    }

    private static Task RunAsync(string[] args, Func<CancellationToken, Task> check) =>
        RunAsync(args, (timeout, _) => check(timeout));

    /// <summary>Runs the program in temporary folders during <paramref name="check"/>, then stops it; all within the timeout.</summary>
    private static async Task RunAsync(string[] args, Func<CancellationToken, string, Task> check)
    {
        var folder = Directory.CreateTempSubdirectory("security-start-").FullName;
        using var timeout = new CancellationTokenSource(Timeout);
        using var stop = new CancellationTokenSource();
        var options = ProgramOptions.Parse([
            ..args, "--settings-dir", Path.Combine(folder, "settings"), "--secure-dir", Path.Combine(folder, "secure"),
            "--log-dir", Path.Combine(folder, "logs"), "--working-dir", Path.Combine(folder, "run")
        ]);
        var program = Task.Run(() => Program.RunAsync(options, stop.Token));
        try
        {
            await check(timeout.Token, folder);
        }
        finally
        {
            stop.Cancel();
            await program.WaitAsync(Timeout);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>Connects anew until the program listens.</summary>
    private static async Task<T> RetryAsync<T>(Func<Task<T>> connect, CancellationToken timeout)
    {
        while (true)
        {
            try
            {
                return await connect();
            }
            catch (Exception e) when (e is WebSocketException or SocketException && !timeout.IsCancellationRequested)
            {
                await Task.Delay(100, timeout);
            }
        }
    }

    private static Task SendAsync(ClientWebSocket ui, string message, CancellationToken timeout) =>
        ui.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, timeout);

    /// <summary>The next message that matches; the client's messages end in '\n' and may span websocket messages.</summary>
    private static async Task<JsonNode> ReceiveAsync(ClientWebSocket ui, StringBuilder text, Func<JsonNode, bool> match, CancellationToken timeout)
    {
        var buffer = new byte[65536];
        while (true)
        {
            int end;
            while ((end = text.ToString().IndexOf('\n')) >= 0)
            {
                var line = text.ToString(0, end).Trim();
                text.Remove(0, end + 1);
                if (line.Length > 0 && JsonNode.Parse(line) is { } message && match(message))
                {
                    return message;
                }
            }

            var received = await ui.ReceiveAsync(buffer, timeout);
            text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
        }
    }
}
