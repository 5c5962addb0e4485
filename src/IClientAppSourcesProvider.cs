/*
 * Reports through a bool whether the set of app source providers changed, and passes the providers
 * out.
 */
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IClientAppSourcesProvider
{
    bool AppSourceProvidersChanged(out IEnumerable<IClientAppSourceProvider> sources);
}
