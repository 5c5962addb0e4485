/*
 * Declares an async idle-processing step that receives the current time and the session logics.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientIdle;

public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}
