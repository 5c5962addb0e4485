using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Message of the day of a collective.
/// </summary>
public class MotdConsumable(string collective, string message) : IConsumable
{
    public string Collective { get; } = collective;
    public string Message { get; } = message;
    public bool ShowFullscreen { get; private init; }

    public static MotdConsumable GetFullScreen(string collective, string message) =>
        new(collective, message) { ShowFullscreen = true };
}
