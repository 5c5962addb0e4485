using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Warning that the user's password expires soon; <see cref="Expires"/> is the expiry timestamp.
/// </summary>
public class PasswordWarningConsumable(string message, string expires) : IConsumable
{
    public string Message { get; } = message;
    public string Expires { get; } = expires;
}
