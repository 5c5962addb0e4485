/*
 * Session states prepared for JSON. The enum is bound to a custom converter, and each member is
 * tagged with a lowercase JsonPropertyName.
 */
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    [JsonConverter(typeof(JsonEnumMemberJsonConverter<SessionState>))]
    public enum SessionState
    {
        [JsonPropertyName("idle")]
        Idle,

        [JsonPropertyName("suspended")]
        Suspended,

        [JsonPropertyName("active")]
        Active
    }
}
