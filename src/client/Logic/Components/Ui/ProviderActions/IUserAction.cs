/*
 * IAction extended with identity and display properties: an id, a type string, a message and a
 * source, plus flags for priority, processing, initialising, fullscreen display, dismissal,
 * support and showing a success check.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IUserAction : IAction
    {
        bool Prioritized { get; }

        string Type { get; }

        string Id { set; get; }

        bool Processing { set; get; }

        bool Initializing { set; get; }

        bool ShowSuccessfulCheck { get; set; }

        string Message { get; }

        string Source { get; set; }

        bool ShowFullscreen { get; set; }

        bool NotSupported { get; set; }

        bool Dismissable { set; get; }
    }
}
