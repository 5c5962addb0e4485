using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DownloadScriptsRequestContract
    {
        [JsonPropertyName("names")]
        public List<string> Names { get; set; } = new();
    }
}
