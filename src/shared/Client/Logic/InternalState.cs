/*
 * Base class for states that belong to a logic object. DoTransitionAsync checks the subclass's
 * IsValidTransition rule, then asks the logic to discard this state and prepare the new one, and
 * returns true so the caller swaps in the new state.
 */
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic;

public abstract class InternalState<T> : IInternalState where T : IStateLogic
{
    protected readonly T Logic;

    internal InternalState(T logic)
    {
        Logic = logic;
    }

    public async Task<bool> DoTransitionAsync(IInternalState newState)
    {
        var validTransition = IsValidTransition(newState);
        if (!validTransition)
        {
            return false;
        }
        // Discard runs before prepare, and neither runs when the switch is refused.
        Logic.DiscardState(this);
        await Logic.PrepareStateAsync(newState);
        return true;
    }

    public abstract Task ProcessAsync(Time currentTime);
    protected abstract bool IsValidTransition(IInternalState newState);
}
