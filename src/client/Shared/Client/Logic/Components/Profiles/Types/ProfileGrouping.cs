using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Profiles.Types;

/// <summary>
/// Group of profiles that fail over to each other.
/// </summary>
public class ProfileGrouping
{
    [JsonPropertyName("groupId")]
    public Guid GroupId { get; set; }

    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }

    /// <summary>Chance to be chosen within the group; 0 marks a fallback profile.</summary>
    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}
