using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic;

public interface IInternalState
{
    /// <summary>
    /// Switches to a new internal state
    /// </summary>
    /// <param name="newState">The new state to switch to</param>
    /// <returns>Return true to abort the transition to the new state</returns>
    Task<bool> DoTransitionAsync(IInternalState? newState); 

    /// <summary>
    /// Takes the time as a parameter instead of reading a clock, so callers control it.
    /// </summary>
    Task ProcessAsync(Time currentTime);
}
