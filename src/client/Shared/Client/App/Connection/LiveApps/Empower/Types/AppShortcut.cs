/*
 * Value type for the app shortcuts shown in the live app, built from the stored client apps.
 * FromClientApps walks a concurrent dictionary of stored apps keyed by site name. It turns each
 * site's apps into a list of shortcuts and adds that list to a new shortcut store under the same
 * key.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types;

public struct AppShortcut
{
    public string? Id;
    public string? Name;
    public string? GroupName;
    public string? EntitlementName;
    public string? SiteName;
    public string? Description;
    public string[]? BlockedDescription;
    public string? Uri;
    public int IconColor;
    public bool IsAvailable;
    public bool IsConnected;
    public List<ClientAppRemedy>? Remedies;

    /// <summary>
    /// Each dictionary entry yields one store entry; a site with no apps still gets an empty list.
    /// </summary>
    public static AppShortcutStore FromClientApps(ConcurrentDictionary<string, IEnumerable<StoredClientApp>> sourceClientAppsEnumerable)
    {
        AppShortcutStore output = new();
        // Enumerating a ConcurrentDictionary does not lock it, so entries added or removed during
        // the loop may or may not appear in the result.
        foreach (KeyValuePair<string, IEnumerable<StoredClientApp>> site in sourceClientAppsEnumerable)
        {
            output.Add(site.Key, FromClientApp(site.Value));
        }
        return output;
    }

    private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApp)
    {
        // Maps one shortcut per stored app, in the source order; IsAvailable is the inverse of
        // IsBlocked and IsConnected comes from the stored app's connection flag.
        return storedClientApp.Select(app => new AppShortcut
        {
            Id = app.ClientApp.Id,
            Name = app.ClientApp.DisplayName,
            EntitlementName = app.ClientApp.EntitlementName,
            Description = app.ClientApp.Data.Description,
            GroupName = app.ClientApp.Data.GroupName,
            BlockedDescription = app.ClientApp.BlockedDescription,
            SiteName = app.ClientApp.SiteName,
            Uri = app.ClientApp.Data.Uri,
            IconColor = app.ClientApp.Data.Color,
            IsAvailable = !app.ClientApp.IsBlocked(),
            IsConnected = app.Connected,
            Remedies = app.ClientApp.Remedies,
        }).ToList();
    }
}
