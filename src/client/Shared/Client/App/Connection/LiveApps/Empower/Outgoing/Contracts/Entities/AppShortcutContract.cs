/*
 * JSON shape of one app shortcut, with each property written under the camel-case JSON name given
 * on its attribute. The fields match those of the AppShortcut struct. Here the icon color is named
 * colorCode, the connected flag is named isConnecting, and there is also a primary site name.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public class AppShortcutContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    
    [JsonPropertyName("name")] 
    public string? Name { get; set; }
    
    [JsonPropertyName("groupName")]
    public string? GroupName { get; set; }
    
    [JsonPropertyName("siteName")]
    public string? SiteName { get; set; }

    [JsonPropertyName("entitlementName")]
    public string? EntitlementName { get; set; }
    
    [JsonPropertyName("description")] 
    public string? Description { get; set; }
    
    [JsonPropertyName("blockedDescription")]
    public string[]? BlockedDescription { get; set; }

    [JsonPropertyName("uri")]
    public string? Uri { get; set; }
    
    /// <summary>
    /// Numeric color value for the shortcut icon.
    /// </summary>
    [JsonPropertyName("colorCode")]
    public int ColorCode { get; set; }
    
    /// <summary>
    /// True when the app is not blocked.
    /// </summary>
    [JsonPropertyName("isAvailable")]
    public bool IsAvailable { get; set; }
    
    [JsonPropertyName("isConnecting")]
    public bool IsConnecting { get; set; }
    
    [JsonPropertyName("primarySiteName")]
    public string? PrimarySiteName { get; set; }

    [JsonPropertyName("remedies")]
    public List<AppShortcutRemedyContract>? Remedies { get; set; }
}
