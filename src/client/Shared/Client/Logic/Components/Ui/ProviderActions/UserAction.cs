/*
 * Common state for actions shown to the user: id, message, source, group membership and display
 * flags, with each subclass supplying its own Type string.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class UserAction : ProcessingAction, IUserAction
{
    protected UserAction(string id, string message, string source, string groupId = null, bool prioritized = false)
    {
        Id = id;
        Message = message;
        Source = source;
        Prioritized = prioritized;
        // A null group id gives an empty GroupIds collection rather than one that holds null.
        GroupIds = groupId == null ? [] : [groupId];
    }

    public string Id { get; set; }
    public string Message { get; set; }
    public string Source { get; set; }
    public bool Initializing { get; set; }
    public bool ShowSuccessfulCheck { get; set; }
    public bool ShowFullscreen { get; set; }
    public bool Dismissable { get; set; }
    public bool Prioritized { get; set; }
    public bool NotSupported { get; set; }
    public abstract string Type { get; }
}
