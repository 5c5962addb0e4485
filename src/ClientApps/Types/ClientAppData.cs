/*
 * Holds an app entry's description, group name, launch URI and color value; the parser builds one
 * only after the URI passes its check.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types;

public struct ClientAppData
{
    public ClientAppData(string description, string groupName, string uri, int color)
    {
        Description = description;
        GroupName = groupName;
        Uri = uri;
        Color = color;
    }

    public string Description { get; }

    public string GroupName { get; }

    public string Uri { get; }

    public int Color { get; }
}
