/*
 * Holds one source's latest app list behind a change flag. Setting ClientApps, or changing
 * IsOnline, marks the source changed and raises OnSourceChanged with its id. ConsumeClientApps
 * clears the flag and hands back the list.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps;

public class ClientAppSource : IClientAppSourceProvider
{
    private readonly object _sourceChangeLock;

    private bool _isOnline;

    private List<ClientApp>? _clientApps;
    private bool _sourceChanged;

    public ClientAppSource(string id)
    {
        Id = id;
        _clientApps = null;
        _sourceChangeLock = new();
    }

    public event Action<string>? OnSourceChanged;

    public string Id { get; }

    public bool SourceChanged
    {
        get => _sourceChanged;

        // Every assignment raises the event, including the reset to false in ConsumeClientApps, so
        // subscribers see both the marking and the clearing.
        private set
        {
            _sourceChanged = value;
            OnSourceChanged?.Invoke(Id);
        }
    }

    public bool IsOnline
    {
        get => _isOnline;

        set
        {
            // Only a real change marks the source changed. The event fires before _isOnline is
            // stored, so a handler reading IsOnline still sees the old value.
            if (_isOnline != value)
            {
                SourceChanged = true;
            }

            _isOnline = value;
        }
    }

    public List<ClientApp>? ClientApps
    {
        set
        {
            lock (_sourceChangeLock)
            {
                SourceChanged = true;
                _clientApps = value;
            }
        }
    }

    public List<ClientApp>? ConsumeClientApps()
    {
        lock (_sourceChangeLock)
        {
            SourceChanged = false;
            // Returns the stored reference itself, so a later Clear empties the same list the
            // consumer holds.
            return _clientApps;
        }
    }

    public void Clear()
    {
        lock (_sourceChangeLock)
        {
            _clientApps?.Clear();
        }
    }
}
