using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// Parameters of the gateway control channel requests "login" and "update-tokens".
    /// </summary>
    public class AuthTokenContract : IGatewayContract
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("claimsToken")]
        public string? ClaimsToken { get; set; }

        [JsonPropertyName("untrustedClaimsToken")]
        public string? UntrustedClaimsToken { get; set; }

        [JsonPropertyName("entitlementToken")]
        public string? EntitlementToken { get; set; }
    }
}
