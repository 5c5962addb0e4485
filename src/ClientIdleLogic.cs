using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Session;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Signs sessions out when the user has been idle for longer than their inactivity timeout.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    private const int CheckIntervalSeconds = 10;

    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly RetryTimer _checkTimer = new(CheckIntervalSeconds, RetryTimer.Behavior.Normal);

    public ClientIdleLogic(ISystemInformationProvider systemInformationProvider)
    {
        _systemInformationProvider = systemInformationProvider;
    }

    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        if (!_checkTimer.HasTimedOut(currentTime))
        {
            return;
        }

        var userSecondsIdle = _systemInformationProvider.SystemIdleTime;
        foreach (var sessionLogic in sessionLogics.ToArray())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(userSecondsIdle, currentTime);
        }
    }
}
