using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// No sign-out for idleness, for clients without a user at the device.
/// </summary>
public class NullClientIdleLogic : IClientIdleLogic
{
    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        return Task.CompletedTask;
    }
}
