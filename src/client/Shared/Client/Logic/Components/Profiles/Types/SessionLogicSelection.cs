using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Profiles.Types;

/// <summary>
/// Chooses the session of a profile group to use.
/// </summary>
public static class SessionLogicSelection
{
    /// <summary>Time a profile that was found unavailable is not tried again.</summary>
    private static readonly TimeSpan UnavailableWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Tries the weighted profiles of the group in weighted random order, then the fallback profiles (weight 0), and
    /// picks the first whose controller is reachable (or when the local network seems to be the problem). If none is,
    /// the one that has been unavailable for the longest time.
    /// </summary>
    /// <exception cref="OperationCanceledException">The selection was aborted.</exception>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> logics,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (logics.Count == 1)
        {
            return logics[0];
        }

        var available = logics.Where(logic => now - logic.UnavailableAt > UnavailableWindow).ToList();
        var random = new Random();

        foreach (var candidates in new[]
                 {
                     available.Where(logic => Weight(logic) > 0).ToList(),
                     available.Where(logic => Weight(logic) == 0).ToList()
                 })
        {
            while (candidates.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var candidate = candidates.SelectSessionLogicOnWeight(random);
                candidates.Remove(candidate);

                Log.Info($"Checking whether the controller of {candidate.Profile.ToLogString()} is reachable.");
                var reachable = await candidate.IsControllerReachable(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                if (reachable != false)
                {
                    return candidate;
                }
            }
        }

        Log.Info("No profile of the group is reachable, choosing the one unavailable for the longest time.");
        return logics.MinBy(logic => logic.UnavailableAt)!;
    }

    /// <summary>
    /// Picks a session at random, weighted by its profile's weight; at random among all when no weight is set.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> logics, Random random)
    {
        var weighted = logics.Where(logic => Weight(logic) > 0).ToList();
        if (weighted.Count == 0)
        {
            return logics[random.Next(logics.Count)];
        }

        var pick = random.Next(weighted.Sum(Weight));
        foreach (var logic in weighted)
        {
            pick -= Weight(logic);
            if (pick < 0)
            {
                return logic;
            }
        }

        return weighted[^1];
    }

    private static int Weight(ISessionLogic logic) => logic.Profile.Grouping?.Weight ?? 0;
}
