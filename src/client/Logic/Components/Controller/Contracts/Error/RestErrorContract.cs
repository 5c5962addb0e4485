using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Body of the controller's error responses.
    /// </summary>
    public class RestErrorContract
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        /// <summary>
        /// "Login" marks a rejection of the user's primary credentials.
        /// </summary>
        [JsonPropertyName("failureType")]
        public string? FailureType { get; set; }
    }
}
