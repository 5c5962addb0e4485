using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The administrator changed the profile configuration; applying it runs the given function.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Task ApplyProfileConfigurationAsync() => applyProfileConfiguration();
}
