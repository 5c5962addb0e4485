/*
 * Builds the status reply for the RPC get-status call from a StatusProvider. Subclasses supply the
 * connection status text, the current error, Suspended and Reload. GetStatus puts these together:
 * it takes the subclass's error, adds site details with entitlements when the connection is up and
 * details are wanted, and appends a notice when the profiles are under collective control.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Ui;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service;

public abstract class ServiceConfigHandler : IServiceConfigHandler
{
    private readonly StatusProvider _statusProvider;

    public abstract bool Suspended { get; }
    public abstract void Reload();

    protected ServiceConfigHandler(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    /// <summary>
    /// The error list is created only when there is something to report, so Errors stays null when
    /// there is no error and the site list is not empty.
    /// </summary>
    public StatusResponseContract GetStatus(StatusContract statusContract)
    {
        var statusResponseContract = new StatusResponseContract
        {
            Status = GetConnectionStatus()
        };
        var error = GetError();
        if (!string.IsNullOrEmpty(error))
            statusResponseContract.Errors = [error];
        // A null request shows details by default, but details are listed only while the
        // connection status counts as connected.
        if ((statusContract?.ShowDetails ?? true) && _statusProvider.ConnectionStatus.IsConnected())
        {
            statusResponseContract.SiteDetails = GetSiteDetails();
            if (!statusResponseContract.SiteDetails.Any())
                (statusResponseContract.Errors ??= new List<string>()).Add("Not connected to any sites");
        }

        if (TryGetExtraInformation(out var infos))
        {
            statusResponseContract.ExtraInformation = infos;
        }

        return statusResponseContract;
    }

    protected abstract string GetConnectionStatus();

    private List<Client.Logic.Components.Sites.Types.SiteDetails> GetSiteDetails()
    {
        // A null site list yields an empty detail list, which GetStatus then reports as not
        // connected to any sites.
        return (_statusProvider.SessionDetailsHandler.Sites ?? new List<Client.Vpn.Site>()).Select(site => new Client.Logic.Components.Sites.Types.SiteDetails{
            Name = site.Name,
            Gateway = site.Gateway,
            Connected = site.Connected,
            Entitlements = GetEntitlements(site.Name),
        }).ToList();
    }

    private List<string> GetEntitlements(string siteName)
    {
        // An empty or null site name matches every site entitlement entry. The entitlement names
        // of all matching entries are flattened into one list.
        return _statusProvider.SessionDetailsHandler.SiteEntitlements.Where(p => string.IsNullOrEmpty(siteName) || p.Name == siteName)
            .SelectMany(siteEntitlement => siteEntitlement.Entitlements.Select(entitlement => entitlement.Name))
            .ToList();
    }

    protected abstract string GetError();

    /// <summary>
    /// Returns true only when a notice was added. That happens when admin-collective profiles exist
    /// and either no current collective is set or the profile list contains it, matched through
    /// CaseInsensitiveContains.
    /// </summary>
    private bool TryGetExtraInformation(out List<string> infos)
    {
        infos = new List<string>();
        var currentProfiles = _statusProvider.ProfilesControlledByAdminCollectives;
        if (currentProfiles.Any() && (_statusProvider.CurrentCollective is null || currentProfiles.CaseInsensitiveContains(_statusProvider.CurrentCollective)))
        {
            infos.Add("Client profile configuration is controlled by Collective. Please use reload service command to re-claim control.");
        }
        return infos.Any();
    }
}
