/*
 * Declares preparing a possibly null next internal state and discarding an existing one.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic;

public interface IStateLogic
{
    void DiscardState(IInternalState discardState);

    Task PrepareStateAsync(IInternalState? newState);
} 
