/*
 * Immutable model of one app entry for one site. It carries its id, entitlement, status, launch
 * data and remedies. Blocking is derived from the status together with the active display-message
 * remedies.
 */
using Shared.Client.Logic.Components.ClientApps.Remedies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public readonly struct ClientApp
{
    public ClientApp(string id, string entitlementName, string siteName, string displayName, ClientAppStatus status, ClientAppData data, List<ClientAppRemedy> remedies)
    {
        Id = id;
        EntitlementName = entitlementName;
        SiteName = siteName;
        DisplayName = displayName;
        Status = status;
        Data = data;
        Remedies = remedies;
    }

    public string Id { get; }
    public string EntitlementName { get; }
    public string SiteName { get; }
    public string DisplayName { get; }

    /// <summary>
    /// Collects the messages of active display-message remedies, grouped ones included; it is null
    /// when Remedies is null.
    /// </summary>
    public string[]? BlockedDescription => Remedies?
        .Where(remedy => remedy.Active && RemedyType.GetRemedyType(remedy).IsDisplayMessage()).Select(displayMessage => displayMessage.Params.Message)
        .ToArray();

    public ClientAppStatus Status { get; }

    public ClientAppData Data { get; }

    public List<ClientAppRemedy>? Remedies { get; }

    public override string ToString() => $"'{Id}' - {Enum.GetName(typeof(ClientAppStatus), Status)}";

    public bool IsBlocked()
    {
        if (Status == ClientAppStatus.Blocked)
        {
            return true;
        }

        if (Status == ClientAppStatus.Remedy)
        {
            // In Remedy status, only an active display-message remedy without a group id blocks.
            // Grouped ones do not, though BlockedDescription still lists their messages.
            return Remedies!.Any(remedy => RemedyType.GetRemedyType(remedy).IsDisplayMessage() && remedy.Active && !remedy.IsOneOf());
        }

        return false;
    }
}
