/*
 * Wraps an UpdateClientResult so it can be passed on as an IConsumable.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientConsumable(UpdateClientResult updateResult) : IConsumable
{
    public UpdateClientResult UpdateResult { get; } = updateResult;
}
