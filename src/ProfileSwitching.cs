/*
 * Declares delegates for starting and finishing a profile switch. It also declares a profile
 * switching state enum whose JSON form is SWITCHING or DONE through the enum member converter.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Logic
{
    public delegate void StartProfileSwitchDelegate();
    public delegate void FinishProfileSwitchDelegate();
}

namespace Shared.Client.App
{
    [JsonConverter(typeof(JsonEnumMemberJsonConverter<ProfileSwitching>))]
    public enum ProfileSwitching
    {
        [EnumMember(Value = "SWITCHING")]
        [JsonPropertyName("SWITCHING")]
        Switching,
        [EnumMember(Value = "DONE")]
        [JsonPropertyName("DONE")]
        Done
    }
}
