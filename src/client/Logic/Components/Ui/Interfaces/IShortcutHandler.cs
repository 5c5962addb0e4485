namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface IShortcutHandler
    {
        /// <summary>
        /// Handle the shortcut URI.
        /// </summary>
        /// <param name="url">The URI to handle.</param>
        /// <returns>True if the URI was handled OK, false otherwise.</returns>
        bool HandleUrl(string url);

        /// <summary>
        /// Uses the same WeblinkActivatedDelegate as IActionCenterConsumer.OnSendWeblink, so one
        /// handler method can subscribe to both.
        /// </summary>
        event WeblinkActivatedDelegate WeblinkActivated;
    }
}
