using System;
using System.Text.Json.Serialization;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The OIDC refresh token with its user, stored per identity provider in the secure storage.
    /// </summary>
    public class OidcRefreshToken
    {
        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("refreshToken")]
        public string? RefreshToken { get; set; }

        /// <exception cref="FormatException">The JSON is not well formed.</exception>
        public static OidcRefreshToken? CreateFromJson(string? json)
        {
            return json == null ? null : json.ToObject<OidcRefreshToken>();
        }

        public string ToJson()
        {
            return Serializer.ToJson(this);
        }
    }
}
