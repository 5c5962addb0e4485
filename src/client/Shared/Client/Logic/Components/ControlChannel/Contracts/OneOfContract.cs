using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// Gateway "remedy-actions-one-of": the user may satisfy any one of the actions.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("actions")]
    public List<OneOfActionContract> Actions { get; set; } = new();
}
