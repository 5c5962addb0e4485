using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Every member is nullable, so absent JSON fields deserialize to null, not to empty strings or
/// empty lists. Consumers must handle null Actions and Conditions.
/// </summary>
public class EntitlementDataContract {

    /// <summary>
    /// Name of the entitlement.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Site of the entitlement.
    /// </summary>
    [JsonPropertyName("site")]
    public string? Site { get; set; }

    /// <summary>
    /// Primary site of the entitlement.
    /// </summary>
    [JsonPropertyName("primarySite")]
    public string? PrimarySite { get; set; }

    /// <summary>
    /// Actions allowed for the entitlement.
    /// </summary>
    [JsonPropertyName("actions")]
    public List<EntitlementActionDataContract>? Actions { get; set; }

    /// <summary>
    /// Conditions applied to the entitlement.
    /// </summary>
    [JsonPropertyName("conditions")]
    public List<string>? Conditions { get; set; }

}

/// <summary>
/// One permitted action of an entitlement. Ports are strings, not numbers, and are not parsed in
/// this type. Hosts, Ports and Types stay null when absent.
/// </summary>
public class EntitlementActionDataContract {

    /// <summary>
    /// Action name for this specific web action detail.
    /// </summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    /// <summary>
    /// Protocol used for the specified action.
    /// </summary>
    [JsonPropertyName("subtype")]
    public string? Subtype { get; set; }

    /// <summary>
    /// List of hosts that can be reached.
    /// </summary>
    [JsonPropertyName("hosts")]
    public List<string>? Hosts { get; set; }

    /// <summary>
    /// List of ports that can be reached.
    /// </summary>
    [JsonPropertyName("ports")]
    public List<string>? Ports { get; set; }

    /// <summary>
    /// List of string types that will be allowed.
    /// </summary>
    [JsonPropertyName("types")]
    public List<string>? Types { get; set; }

}
