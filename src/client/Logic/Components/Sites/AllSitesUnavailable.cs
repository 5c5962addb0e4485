/*
 * Parameterless void callback type for the all-sites-unavailable notification.
 */
namespace Shared.Client.Logic.Components.Sites
{
    public delegate void AllSitesUnavailable();
}
