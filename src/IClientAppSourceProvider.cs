/*
 * Describes one client app source with an id, change and online flags, and a consumable app list.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourceProvider
{
    string Id { get; }

    bool SourceChanged { get; }

    bool IsOnline { get; }

    List<ClientApp> ConsumeClientApps();
}
