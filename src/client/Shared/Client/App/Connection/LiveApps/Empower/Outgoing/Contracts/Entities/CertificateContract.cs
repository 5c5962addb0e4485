using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class CertificateContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("thumbprint")]
    public string Thumbprint { get; set; }

    [JsonPropertyName("issuer")]
    public string Issuer { get; set; }

    [JsonPropertyName("subjectAlternativeName")]
    public string SubjectAlternativeName { get; set; }

    [JsonPropertyName("validFrom")]
    public string ValidFrom { get; set; }

    [JsonPropertyName("validTo")]
    public string ValidTo { get; set; }

    [JsonPropertyName("hasPriority")]
    public bool HasPriority { get; set; }
}
