using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Security.Tests.EndToEnd;

/// <summary>Plays the UI program on the client's websocket: positional JSON-RPC calls, the latest setModel kept.</summary>
public sealed class Ui(ClientWebSocket socket, CancellationToken timeout) : IDisposable
{
    private readonly StringBuilder _text = new();
    private int _id;

    /// <summary>The params of the latest setModel.</summary>
    public JsonNode? Model { get; private set; }

    /// <summary>The blob of the latest storedSettings.</summary>
    public string? StoredSettings { get; private set; }

    public static async Task<Ui> ConnectAsync(Running run)
    {
        var ui = new Ui(await run.RetryAsync(async () =>
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{run.UiPort}/"), run.Timeout);
            return socket;
        }), run.Timeout);
        await ui.CallAsync("ready", true, null);
        return ui;
    }

    /// <summary>The response (result or error object) of the call.</summary>
    public async Task<JsonNode> CallAsync(string method, params object?[] parameters)
    {
        var id = ++_id;
        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters)
        };
        await socket.SendAsync(Encoding.UTF8.GetBytes(request.ToJsonString()), WebSocketMessageType.Text, true, timeout);
        return await ReceiveAsync(message => (int?)message["id"] == id);
    }

    /// <summary>The latest model once it matches.</summary>
    public async Task<JsonNode> ModelAsync(Func<JsonNode, bool> match) => Model is { } model && match(model)
        ? model
        : (await ReceiveAsync(message => (string?)message["method"] == "setModel" && match(message["params"]!)))["params"]!;

    /// <summary>The next message that matches; the client's messages end in '\n' and may span websocket messages.</summary>
    public async Task<JsonNode> ReceiveAsync(Func<JsonNode, bool> match)
    {
        var buffer = new byte[65536];
        while (true)
        {
            for (int end; (end = _text.ToString().IndexOf('\n')) >= 0;)
            {
                var line = _text.ToString(0, end).Trim();
                _text.Remove(0, end + 1);
                if (line.Length == 0 || JsonNode.Parse(line) is not { } message)
                {
                    continue;
                }
                if ((string?)message["method"] == "setModel")
                {
                    Model = message["params"];
                }
                if ((string?)message["method"] == "storedSettings")
                {
                    StoredSettings = (string?)message["params"]?["secureStorage"];
                }
                if (match(message))
                {
                    return message;
                }
            }
            var received = await socket.ReceiveAsync(buffer, timeout);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                throw new EndOfStreamException("The client closed the UI connection.");
            }
            _text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
        }
    }

    /// <summary>The UI of a program whose profile link was added: the login view is shown.</summary>
    public static async Task<Ui> LoginViewAsync(Running run)
    {
        var ui = await ConnectAsync(run);
        await ui.CallAsync("verifyUserApproval");
        await ui.CallAsync("setProvidedUrl", run.Controller.ProfileLink);
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        return ui;
    }

    /// <summary>The UI of a program logged in with the stand-in's default user: its site is connected.</summary>
    public static async Task<Ui> ConnectedAsync(Running run)
    {
        var ui = await LoginViewAsync(run);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(Connected);
        return ui;
    }

    /// <summary>The connected view, not suspended, with its first site connected.</summary>
    public static bool Connected(JsonNode model) =>
        (string?)model["view"] == "connected" && (bool?)model["sessionDetails"]?["suspended"] == false &&
        model["viewData"]?["sites"] is JsonArray { Count: > 0 } sites && (bool?)sites[0]?["connected"] == true;

    public void Dispose() => socket.Dispose();
}

/// <summary>Plays the configurator on the headless service's socket: one JSON-RPC request per line.</summary>
public sealed class Configurator(Socket socket, CancellationToken timeout) : IDisposable
{
    private readonly NetworkStream _stream = new(socket, true);
    private StreamReader? _reader;
    private int _id;

    public static async Task<Configurator> ConnectAsync(Running run) => new(await run.RetryAsync(async () =>
    {
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(run.Folder, "run", "service.sock")), run.Timeout);
        return socket;
    }), run.Timeout);

    /// <summary>The result of the call.</summary>
    public async Task<JsonNode?> CallAsync(string method, object? parameters = null)
    {
        var id = ++_id;
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters != null)
        {
            request["params"] = JsonSerializer.SerializeToNode(parameters);
        }
        await _stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), timeout);
        _reader ??= new StreamReader(_stream);
        while (true)
        {
            var answer = JsonNode.Parse(await _reader.ReadLineAsync(timeout) ?? throw new EndOfStreamException())!;
            if ((int?)answer["id"] == id)
            {
                return answer["result"];
            }
        }
    }

    /// <summary>Asks get-status {showDetails} until the status (and the first error, if given) match.</summary>
    public async Task<JsonNode> StatusAsync(string status, string? error = null)
    {
        while (true)
        {
            var result = await CallAsync("get-status", new { showDetails = true });
            if ((string?)result?["status"] == status && (error == null || (string?)result?["errors"]?[0] == error))
            {
                return result!;
            }
            await Task.Delay(100, timeout);
        }
    }

    public void Dispose() => _stream.Dispose();
}
