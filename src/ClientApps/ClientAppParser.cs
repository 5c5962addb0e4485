/*
 * Turns server contracts into client app models. ParseSiteApps expands each entitlement's app data
 * entries into ClientApp values for one site. ParseEntitlementApps builds per-site shortcut lists
 * from entitlement tokens. Both build ids with the same rule, so an app and a shortcut from the
 * same entitlement and shortcut name share an id. A malformed URL makes ParseAppDataContract throw
 * InvalidDataException, and ParseSiteApps catches it to skip that contract.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        var apps = new List<ClientApp>();
        foreach (var (entitlementId, appContract) in appsContract.Apps)
        {
            try
            {
                // An unknown or unparseable status is logged and treated as Available, so the app
                // is kept rather than dropped; case is ignored when parsing.
                if (!Enum.TryParse(appContract.Status, true, out ClientAppStatus status))
                {
                    Log.Warn($"Could not parse incoming app status '{appContract.Status}'");
                    status = ClientAppStatus.Available;
                }

                // A null Remedies becomes an empty list. The same list instance is shared by every
                // ClientApp built from this contract.
                var remedies = appContract.Remedies?.Select(ParseAppRemedyContract).ToList() ?? new();

                var appDatas = new List<AppDataContract>();
                // A non-empty AppDatas list takes precedence; otherwise the single AppData is
                // used, so each contract yields at least one entry.
                if (appContract.AppDatas != null && appContract.AppDatas.Count > 0)
                {
                    appDatas = appContract.AppDatas;
                }
                else
                {
                    appDatas.Add(appContract.AppData);
                }

                // Apps are collected per contract and added only after every entry has parsed. A
                // bad URL in the second entry therefore also discards the first.
                var contractApps = new List<ClientApp>();
                appDatas.ForEach(appDataContract =>
                {
                    var id = ParseAppId(appDataContract.Name, entitlementId);
                    var appName = ParseAppName(appDataContract.Name, appContract.DisplayName);
                    contractApps.Add(new ClientApp(id, entitlementId, siteName, appName, status, ParseAppDataContract(appDataContract), remedies));
                });
                apps.AddRange(contractApps);
                // Deduplicates by Id and keeps the first occurrence, so an app from an earlier
                // contract wins over a later one with the same id. For example, two entries named
                // "Mail" under entitlement "E1" collapse to one "E1-Mail".
                apps = apps.GroupBy(app => app.Id).Select(group => group.First()).ToList();
            }
            catch (InvalidDataException e)
            {
                Log.Warn($"Skipping App '{appContract.DisplayName}': '{e.Message}'");
            }
        }

        return apps.ToList();
    }

    /// <summary>
    /// Every shortcut is created with IsAvailable false and an empty remedy list; all other fields
    /// come straight from the token.
    /// </summary>
    public static AppShortcutStore ParseEntitlementApps(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        var store = new AppShortcutStore();

        foreach (var siteEntitlement in siteEntitlements)
        {
            var shortcutsForSite = new List<App.Connection.LiveApps.Empower.Types.AppShortcut>();

            foreach (var entitlement in siteEntitlement.Entitlements)
            {
                entitlement.AppShortcuts.ForEach(shortcut =>
                {
                    shortcutsForSite.Add(new App.Connection.LiveApps.Empower.Types.AppShortcut
                    {
                        Id = ParseAppId(shortcut.Name, entitlement.Name),
                        GroupName = shortcut.GroupName,
                        SiteName = siteEntitlement.Name,
                        EntitlementName = entitlement.Name,
                        Name = shortcut.Name,
                        Description = shortcut.Description,
                        IconColor = shortcut.ColorCode,
                        Uri = shortcut.Url,
                        IsAvailable = false,
                        Remedies = new List<ClientApps.Types.ClientAppRemedy>()
                    });
                });
            }

            // Add replaces any list already stored under the same site name, so a site repeated in
            // the input keeps only its last set of shortcuts.
            store.Add(siteEntitlement.Name, shortcutsForSite);
        }

        return store;
    }

    /// <summary>
    /// Example: name "Mail" under entitlement "E1" gives "E1-Mail". A null or empty name gives
    /// "E1", or "" if the entitlement is null too. A null entitlement with name "Mail" gives
    /// "-Mail".
    /// </summary>
    private static string ParseAppId(string? shortcutName, string? entitlementId)
    {
        return string.IsNullOrEmpty(shortcutName) ? entitlementId ?? "" : entitlementId + "-" + shortcutName;
    }

    /// <summary>
    /// Falls back to the contract's display name when the data entry has no name of its own.
    /// </summary>
    private static string ParseAppName(string shortcutName, string displayName)
    {
        return string.IsNullOrEmpty(shortcutName) ? displayName : shortcutName;
    }

    private static ClientAppData ParseAppDataContract(AppDataContract contract)
    {
        if (contract.Url == null || !Regex.IsMatch(contract.Url, "^[a-zA-Z][a-zA-Z0-9.+\\-]*:[^ \"]*"))
        {
            throw new InvalidDataException("Failed to validate the incoming URI '" + contract.Url + "'");
        }

        return new ClientAppData(
            contract.Description,
            contract.GroupName,
            contract.Url,
            contract.ColorCode);
    }

    private static ClientAppRemedy ParseAppRemedyContract(AppRemedyContract contract)
    {
        return new ClientAppRemedy(contract.Method, contract.Active, contract.GroupId, ParseRemedyParamsContract(contract.Params));
    }

    private static ClientAppRemedyParams ParseRemedyParamsContract(AppRemedyParamsContract contract)
    {
        // The third RemedyProperties argument is always null here.
        var remedyProperties = new RemedyProperties(contract.ClaimsSuffix, contract.ProviderId, null);
        return new ClientAppRemedyParams(contract.ActionIdentifier, contract.Message, remedyProperties);
    }
}
