/*
 * Keeps one SiteLogic per site id and drives all of them from periodic SynchronizeSites calls.
 * When the site list has changed, it first removes sites that are no longer listed and adds new
 * ones. It then runs Process on the thread pool for each site that needs it and waits for all of
 * them to finish. After processing, it sets Status to Idle once every site is connected, and
 * raises OnAllSitesUnavailable when all sites stay unreachable for more than a minute. It also
 * tells client-app consumers when the set of ClientAppSources, or any of their contents, has
 * changed, guarded by a lock on the site dictionary.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Sites;

public class SitesLogic : IClientAppSourcesProvider
{
    private readonly IGatewayLogicFactory _gatewayLogicFactory;
    /// <summary>
    /// Milliseconds that Dispose waits for the sites to finish disposing; passed to Task.WaitAll.
    /// </summary>
    private readonly int _logoutTimeout;

    /// <summary>
    /// Time at which all sites were first seen unreachable in the current streak; null when no
    /// streak is running.
    /// </summary>
    private DateTimeOffset? _allSitesDownTimeStamp;
    private readonly Dictionary<string, SiteLogic> _siteLogics;
    /// <summary>
    /// Set by any source's change event and cleared when AppSourceProvidersChanged reports;
    /// _appSourceCount holds the number of sites at that last report.
    /// </summary>
    private bool _appSourceChanged;
    private int _appSourceCount;

    public SitesLogic(IGatewayLogicFactory gatewayLogicFactory, int logoutTimeout)
    {
        _gatewayLogicFactory = gatewayLogicFactory;
        _logoutTimeout = logoutTimeout;
        _allSitesDownTimeStamp = null;
        _siteLogics = new Dictionary<string, SiteLogic>();
        Status = LogicStatus.Working;
    }

    public event AllSitesUnavailable OnAllSitesUnavailable;

    public LogicStatus Status { get; private set; }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        // Example: 2 of 3 sites connected gives Partially; no sites at all gives None.
        var connected = _siteLogics.Values.Count(logic => logic.IsConnected);

        if (connected == 0)
        {
            return SessionLogic.ConnectedSitesStatus.None;
        }

        return connected == _siteLogics.Values.Count
            ? SessionLogic.ConnectedSitesStatus.All
            : SessionLogic.ConnectedSitesStatus.Partially;
    }

    public List<Site> GetSites()
    {
        return _siteLogics?.Select(pair => pair.Value)
            .Select(siteLogic => new Site(siteLogic.SiteInfo) { Connected = siteLogic.IsConnected, Unreachable = siteLogic.Unreachable, TrafficMode = siteLogic.TrafficMode })
            .ToList();
    }

    public bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources)
    {
        lock (_siteLogics)
        {
            // A change is reported when a source raised its event or the site count differs from
            // the last report, e.g. 2 sites reported before and 3 now.
            if (!_appSourceChanged && _appSourceCount == _siteLogics.Count)
            {
                sources = null;
                return false;
            }

            // The returned sequence is a lazy query over the live dictionary, evaluated when the
            // caller enumerates it.
            sources = _siteLogics.Values.Select(logic => logic.ClientAppSource);
            _appSourceCount = _siteLogics.Count;
            _appSourceChanged = false;
            return true;
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        _allSitesDownTimeStamp = null;
    }

    public void SynchronizeSites(Types.Sites sites, bool hasChanged, Time currentTime)
    {
        Status = LogicStatus.Working;
        if (hasChanged)
        {
            UpdateSites(sites);
        }

        // Runs on every call, changed or not, so the gateway logic keeps being processed.
        ProcessSites(currentTime, sites.Statuses);

        // All over an empty dictionary is true, so with no sites Status also becomes Idle.
        if (AreAllSiteLogicsIdle())
        {
            Status = LogicStatus.Idle;
        }

        // The count check is needed because All is also true for zero sites.
        if (AreAllSitesUnreachable() && _siteLogics.Count > 0)
        {
            _allSitesDownTimeStamp ??= DateTimeOffset.UtcNow;

            // Interval - now only uses one minute to avoid too many popups to user
            if ((DateTimeOffset.UtcNow - _allSitesDownTimeStamp.Value).TotalMinutes > 1)
            {
                // Clearing the stamp after firing means the next call in the streak sets a new
                // stamp: with the streak first seen at t=0, a call at t=65 s fires the event, and
                // the following call starts a new minute.
                _allSitesDownTimeStamp = null;
                OnAllSitesUnavailable?.Invoke();
            }
        }
        else
        {
            if (_allSitesDownTimeStamp is not null)
            {
                _allSitesDownTimeStamp = null;
            }
        }
    }

    /// <summary>
    /// Only sites that are named in fallbackSites and exist here get the unreachable list; unknown
    /// ids are ignored.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        foreach (var siteId in fallbackSites)
        {
            if (_siteLogics.TryGetValue(siteId, out var siteLogic))
            {
                siteLogic.NotifySitesUnreachableUpdated(unreachableSites);
            }
        }
    }

    #region Dispose

    public void Dispose()
    {
        Log.Debug($"Dispose all {_siteLogics.Count} siteLogics");
        var tasks = _siteLogics
            .Select(siteLogic => Task.Run(() => siteLogic.Value.Dispose()))
            .ToList();

        // Waits at most _logoutTimeout milliseconds, then clears the dictionary whether or not
        // every dispose has finished.
        WaitForTasks(tasks, _logoutTimeout);
        _siteLogics.Clear();
    }

    #endregion

    #region Private

    /// <summary>
    /// Shares the _siteLogics lock with AppSourceProvidersChanged, so setting and clearing the flag
    /// do not interleave.
    /// </summary>
    private void ClientAppSourceChanged(string id)
    {
        lock (_siteLogics)
        {
            Log.Debug(id.CreateCallerLog("AppSource updated"));
            _appSourceChanged = true;
        }
    }

    private void UpdateSites(Types.Sites sites)
    {
        var siteIds = sites.Statuses.Keys.ToList();

        // Removals run before additions; both id lists are built with ToList before the dictionary
        // is modified, so it is never changed while being enumerated.
        var deletedSiteLogics = FindDeletedSiteLogics(siteIds);
        foreach (var siteId in deletedSiteLogics)
        {
            if (_siteLogics.ContainsKey(siteId))
            {
                Log.Info($"Removing Site '{siteId}' as it doesn't exist anymore.");
                RemoveSiteLogic(siteId);
            }
        }

        var newSites = FindNewSites(siteIds);

        foreach (var siteId in newSites)
        {
            Log.Debug($"Add sitelogic with id '{siteId}'");
            _siteLogics[siteId] = CreateSiteLogic(siteId);
        }
    }

    private SiteLogic CreateSiteLogic(string siteId)
    {
        var siteLogic = new SiteLogic(siteId, _gatewayLogicFactory);

        // Subscribing here lets any content change in the site's ClientAppSource mark the
        // providers as changed.
        siteLogic.ClientAppSource.OnSourceChanged += ClientAppSourceChanged;
        return siteLogic;
    }

    private void RemoveSiteLogic(string siteId)
    {
        // Unsubscribing before Dispose stops events from the removed site reaching this class; the
        // lower site count still makes the next AppSourceProvidersChanged report true.
        _siteLogics[siteId].ClientAppSource.OnSourceChanged -= ClientAppSourceChanged;
        _siteLogics[siteId].Dispose();
        _siteLogics.Remove(siteId);
    }

    private void ProcessSites(Time currentTime, IReadOnlyDictionary<string, SiteStatus> siteStatuses)
    {
        var tasks = new List<Task>();
        foreach (var (_, siteLogic) in _siteLogics)
        {
            var siteId = siteLogic.SiteInfo.SiteId;
            if (!siteStatuses.TryGetValue(siteId, out var siteStatus))
            {
                Log.Debug($"Site {siteId} is not found in the statuses. Skipping it.");
                continue;
            }

            // Up sites that are connected and whose gateway logic needs no update are skipped;
            // every other known site is processed.
            if (!siteLogic.NeedsUpdate && siteStatus.SiteState == SiteState.Up)
            {
                continue;
            }

            // Each site runs on its own pool task; foreach variables are scoped per iteration, so
            // each lambda sees its own site and status.
            tasks.Add(Task.Run(() => siteLogic.Process(siteStatus, currentTime)));
        }

        WaitForTasks(tasks);
    }

    private static void WaitForTasks(List<Task> tasks, int timeout = Timeout.Infinite)
    {
        try
        {
            // With a timeout, Task.WaitAll returns false instead of throwing when tasks are still
            // running; failed tasks throw AggregateException, which is logged here from its first
            // inner exception.
            Task.WaitAll(tasks.ToArray(), timeout);
        }
        catch (AggregateException ex)
        {
            Log.Error($"AggregateException of type '{ex.InnerException?.GetType()}' " +
                      $"with message '{ex.InnerException?.Message}' and stacktrace '{ex.InnerException?.StackTrace}']");
        }
    }


    private bool AreAllSiteLogicsIdle()
    {
        // Idle here means that every site reports IsConnected.
        return _siteLogics.Values.All(siteLogic => siteLogic.IsConnected);
    }

    private bool AreAllSitesUnreachable()
    {
        return _siteLogics.Values.All(siteLogic => siteLogic.Unreachable);
    }

    private IEnumerable<string> FindNewSites(IList<string> siteIds)
    {
        if (siteIds == null)
        {
            return new List<string>();
        }

        return siteIds.Where(siteId => !_siteLogics.ContainsKey(siteId)).ToList();
    }

    private IEnumerable<string> FindDeletedSiteLogics(ICollection<string> siteIds)
    {
        if (siteIds == null)
        {
            return new List<string>();
        }

        return _siteLogics.Select(sitePair => sitePair.Value)
            .Select(siteLogic => siteLogic.SiteInfo.SiteId)
            .Where(siteId => !siteIds.Contains(siteId)).ToList();
    }

    #endregion
}
