/*
 * Base for renew prompts: the name doubles as the message, there is no source or group, and the
 * action is prioritized and shown fullscreen.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class RenewUserAction : UserAction
{
    protected RenewUserAction(string id, string name)
        : base(id, name, null, null, true)
    {
        Name = name;
        ShowFullscreen = true;
    }

    public string Name { get; }
}
