using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ProfileSettingsContract
    {
        [JsonPropertyName("controlledByAdmin")]
        public bool ControlledByAdmin { get; set; }

        [JsonPropertyName("force")]
        public bool Force { get; set; }

        [JsonPropertyName("silent")]
        public bool Silent { get; set; }

        [JsonPropertyName("profiles")]
        public List<ProfileContract> Profiles { get; set; } = new();

        public override string ToString() =>
            $"{nameof(ControlledByAdmin)}: {ControlledByAdmin}, {nameof(Force)}: {Force}, {nameof(Silent)}: {Silent}, " +
            $"{nameof(Profiles)}: [{string.Join(", ", Profiles)}]";
    }
}
