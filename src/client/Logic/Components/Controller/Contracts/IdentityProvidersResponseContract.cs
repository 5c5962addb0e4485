using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class IdentityProvidersResponseContract
    {
        [JsonPropertyName("data")]
        public List<ProviderNameObject> Data { get; set; } = new();
    }
}
