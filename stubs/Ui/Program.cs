// Stand-in for the product's UI program: a console that speaks the UI's websocket JSON-RPC with the client.
// It connects, calls `ready`, prints every message the client sends as one line of JSON, and sends each line
// typed as `method arg1 arg2 ...` (positional params; an argument that parses as JSON is sent as such).
// When the client closes the connection (other than after `quit`), e.g. because it already has a UI, it says so and
// exits with 1.
// Usage: dotnet run --project stubs/Ui -- [ws://127.0.0.1:29000/]
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var uri = new Uri(args.Length > 0 ? args[0] : "ws://127.0.0.1:29000/");
using var socket = new ClientWebSocket();
try
{
    await socket.ConnectAsync(uri, CancellationToken.None);
}
catch (WebSocketException e)
{
    Console.WriteLine($"cannot connect to {uri}: {e.Message}");
    return 1;
}
Console.WriteLine($"connected to {uri}");

var nextId = 0;
var sendLock = new SemaphoreSlim(1);

// False when the connection is gone.
async Task<bool> Call(string method, JsonArray parameters)
{
    var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++nextId, ["method"] = method, ["params"] = parameters };
    var bytes = Encoding.UTF8.GetBytes(request.ToJsonString());
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        return true;
    }
    catch (WebSocketException)
    {
        return false;
    }
    finally
    {
        sendLock.Release();
    }
}

// The client's messages are '\n'-terminated JSON and may be split over several websocket messages.
var receiving = Task.Run(async () =>
{
    var buffer = new byte[8192];
    var pending = new StringBuilder();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            pending.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
            var text = pending.ToString();
            int newLine;
            while ((newLine = text.IndexOf('\n')) >= 0)
            {
                var line = text[..newLine].Trim();
                text = text[(newLine + 1)..];
                if (line.Length > 0)
                {
                    Console.WriteLine(line);
                }
            }
            pending.Clear().Append(text);
        }
    }
    catch (WebSocketException)
    {
        // the client dropped the connection without a close handshake
    }
});

var quit = false;
var connected = await Call("ready", [true, null]);
while (connected && await Task.WhenAny(receiving, Task.Run(Console.ReadLine)) is Task<string?> input)
{
    if (input.Result is not { } line)
    {
        // Standard input closed: the console ends the connection.
        if (socket.State == WebSocketState.Open)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        Console.WriteLine("connection closed");
        return 0;
    }
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    var parameters = new JsonArray();
    foreach (var word in words.Skip(1))
    {
        try
        {
            parameters.Add(JsonNode.Parse(word));
        }
        catch (JsonException)
        {
            parameters.Add(word);
        }
    }
    quit |= words[0] == "quit";
    connected = await Call(words[0], parameters);
}

await receiving;
Console.WriteLine(quit ? "connection closed" : "the client closed the connection");
return quit ? 0 : 1;
