using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DeviceScriptChecksumContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("filename")]
        public string Filename { get; set; } = "";

        [JsonPropertyName("checksumSha256")]
        public string ChecksumSha256 { get; set; } = "";

        public override string ToString() => $"{Name} ({Filename})";
    }
}
