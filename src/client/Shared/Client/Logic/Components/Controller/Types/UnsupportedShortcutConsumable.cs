using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
