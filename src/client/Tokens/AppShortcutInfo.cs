using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class AppShortcutInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("groupName")]
        public string GroupName { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("colorCode")]
        public int ColorCode { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }
    }
}
