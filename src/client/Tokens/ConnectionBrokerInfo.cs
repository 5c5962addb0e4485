using System.Text.Json.Serialization;

namespace Shared.Client.Tokens
{
    public class ConnectionBrokerInfo
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("host")]
        public string Host { get; set; }
    }
}
