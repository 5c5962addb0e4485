using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ClaimsTokenResponseContract
    {
        [JsonPropertyName("claimsToken")]
        public string ClaimsToken { get; set; }
    }
}
