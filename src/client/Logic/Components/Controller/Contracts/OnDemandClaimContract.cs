using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class OnDemandClaimContract
    {
        [JsonPropertyName("claimName")]
        public string ClaimName { get; set; } = "";

        [JsonPropertyName("command")]
        public string Command { get; set; } = "";

        [JsonPropertyName("parameters")]
        public Dictionary<string, string> Parameters { get; set; } = new();

        public override string ToString() =>
            $"{ClaimName}: {Command}({string.Join(", ", Parameters.Select(parameter => parameter.Key + "=" + parameter.Value))})";
    }
}
