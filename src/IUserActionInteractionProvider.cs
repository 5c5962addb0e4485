/*
 * Declares creating user interactions asynchronously from one consumable or from many. Each call
 * takes a listener that is told when the action ends, plus shared consumable properties. A
 * separate call tries to remove an existing interaction.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IUserActionInteractionProvider
{
    Task CreateUserInteractionAsync(IConsumable userActionConsumable, IUserActionEndListener userActionListener, Components.UserAction.Types.ConsumableProperties props);

    Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumable, IUserActionEndListener userActionListener, Components.UserAction.Types.ConsumableProperties props);

    void TryRemoveExisting();
}
