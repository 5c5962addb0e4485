/*
 * Callback carrying a shortcut URI, its source, and whether the launch succeeded.
 */
namespace Shared.Client.Logic.Components.Ui
{
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
}
