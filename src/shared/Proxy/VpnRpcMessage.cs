/*
 * Describes a JSON-RPC message whose properties serialize under the lowercase names jsonrpc,
 * method and params.
 */
using System.Text.Json.Serialization;

namespace Shared.Proxy;

public class VpnRpcMessage {
    [JsonPropertyName("jsonrpc")] public string JsonRpc { get; set; }

    [JsonPropertyName("method")] public string Method { get; set; }

    [JsonPropertyName("params")] public object Params { get; set; }
}
