using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class Entitlement
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("primarySite")]
        public string? PrimarySite { get; set; }

        [JsonPropertyName("policyNames")]
        public List<string> PolicyNames { get; set; } = new();

        [JsonPropertyName("appShortcuts")]
        public List<AppShortcutInfo> AppShortcuts { get; set; } = new();
    }
}
