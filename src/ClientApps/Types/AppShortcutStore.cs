/*
 * Groups shortcuts by key. Add overwrites a key's list, Merge fills in only the keys this store
 * lacks, and GetShortcuts flattens all lists into one sequence sorted by name.
 */
using Shared.Client.Logic.Components.ClientApps.Remedies;
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using System.Linq;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public class AppShortcutStore
{
    private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; }

    public AppShortcutStore()
    {
        SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
    }

    public IEnumerable<AppShortcut> GetShortcuts()
    {
        var shortcuts = new List<AppShortcut>();
        foreach (var value in SiteAppShortcuts.Values)
        {
            shortcuts.AddRange(value);
        }

        // Sorts across all keys by Name; shortcuts duplicated across keys are all kept.
        return shortcuts.OrderBy(shortcut => shortcut.Name);
    }

    public void Add(string id, List<AppShortcut> shortcuts)
    {
        if (SiteAppShortcuts.ContainsKey(id))
        {
            SiteAppShortcuts.Remove(id);
        }

        SiteAppShortcuts.Add(id, shortcuts);
    }

    public void Clear()
    {
        SiteAppShortcuts.Clear();
    }

    /// <summary>
    /// Keys already present win over newStore's. Lists taken from newStore are stored by reference,
    /// not copied.
    /// </summary>
    public void Merge(AppShortcutStore newStore)
    {
        foreach (var (id, shortcut) in newStore.SiteAppShortcuts)
        {
            if (SiteAppShortcuts.ContainsKey(id))
            {
                continue;
            }

            Add(id, shortcut);
        }
    }
}
