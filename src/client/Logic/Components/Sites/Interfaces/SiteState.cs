/*
 * Site connection states Disconnected, Connected, Up and Pending, numbered 0 to 3.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Sites.Types
{
    public enum SiteState
    {
        Disconnected,
        Connected,
        Up,
        Pending
    }
}
