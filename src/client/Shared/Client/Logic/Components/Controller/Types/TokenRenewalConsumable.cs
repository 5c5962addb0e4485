using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Asks the user to renew the authentication; <see cref="Done"/> tells the controller logic to update the claims token.
/// </summary>
public class TokenRenewalConsumable(Action done) : IConsumable
{
    public Action Done { get; } = done;
}
