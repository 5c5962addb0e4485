namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Anything the user action life cycle can turn into an action shown to the user.
    /// </summary>
    public interface IConsumable
    {
    }
}
