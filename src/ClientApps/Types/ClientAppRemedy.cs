/*
 * Describes one remedy attached to an app: its type string, whether it is active, an optional
 * group id and its parameters.
 */
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public readonly struct ClientAppRemedy
{
    public ClientAppRemedy(string type, bool active, string groupId, ClientAppRemedyParams appRemedyParams)
    {
        Type = type;
        Active = active;
        GroupId = groupId;
        Params = appRemedyParams;
    }

    public string Type { get; }

    public bool Active { get; }

    public string GroupId { get; }

    public ClientAppRemedyParams Params { get; }

    /// <summary>
    /// A non-empty group id marks the remedy as one of a set, and ClientApp.IsBlocked ignores such
    /// remedies.
    /// </summary>
    public bool IsOneOf() => !string.IsNullOrEmpty(GroupId);
}
