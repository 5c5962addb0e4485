/*
 * Reports every URL as handled without opening it or raising WeblinkActivated.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public class DummyShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string url)
    {
        return true;
    }
}
