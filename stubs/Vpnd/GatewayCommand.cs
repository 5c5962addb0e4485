// Stand-in for the gateways' control channel, written from the client's callers (ControlChannelClientRpcService and its
// contracts): a console line `send <site> <method> <json>` read as the gateway request it stands for, and that request
// as JSON-RPC. Kept apart so that every console that plays a gateway sends the same requests.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vpnd;

/// <summary>A gateway → client request: the site whose gateway sends it, the method and its params.</summary>
public sealed record GatewayCommand(string Site, string Method, JsonNode? Parameters)
{
    public const string Usage = "send <site> <method> <json>, e.g. send Default Site display-message {\"message\":\"Hello\",\"actionIdentifier\":\"m-1\"}";

    /// <summary>
    /// The command of a line <c>send &lt;site&gt; &lt;method&gt; &lt;json&gt;</c>: the params are the JSON from the first
    /// '{' or '[' on, the method is the word before it and the site (which may hold spaces) is the rest. Null when the
    /// line does not start with "send".
    /// </summary>
    /// <exception cref="FormatException">No site, method or valid JSON.</exception>
    public static GatewayCommand? Parse(string line)
    {
        var text = line.Trim();
        if (!text.StartsWith("send ", StringComparison.Ordinal))
        {
            return null;
        }

        var json = text.IndexOfAny(['{', '[']);
        var words = json < 0 ? [] : text[5..json].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2)
        {
            throw new FormatException("usage: " + Usage);
        }

        try
        {
            return new GatewayCommand(string.Join(' ', words[..^1]), words[^1], JsonNode.Parse(text[json..]));
        }
        catch (JsonException e)
        {
            throw new FormatException($"The params are not JSON: {e.Message}");
        }
    }

    /// <summary>The JSON-RPC 2.0 request that the gateway sends.</summary>
    public JsonObject ToRequest(string id) => new()
    {
        ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = Method, ["params"] = Parameters?.DeepClone()
    };
}
