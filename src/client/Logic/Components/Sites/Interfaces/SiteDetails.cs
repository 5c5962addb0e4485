using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Per-site entry of the headless status response.
    /// </summary>
    public class SiteDetails
    {
        [JsonPropertyName("name")]
        public string Name { get; init; }

        [JsonPropertyName("gateway")]
        public string Gateway { get; init; }

        [JsonPropertyName("connected")]
        public bool Connected { get; init; }

        [JsonPropertyName("entitlements")]
        public List<string> Entitlements { get; init; }
    }
}
