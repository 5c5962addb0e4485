using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class ProfileContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Profile link of the profile.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("priority")]
        public int Priority { get; set; }

        [JsonPropertyName("groupId")]
        public Guid? GroupId { get; set; }

        [JsonPropertyName("groupName")]
        public string? GroupName { get; set; }

        [JsonPropertyName("weight")]
        public int Weight { get; set; }

        // The profile link may carry a SPA key: never log it.
        public override string ToString() => $"{Name} (priority {Priority}, group '{GroupName}')";
    }
}
