/*
 * Carries a remedy's action identifier, the message that ClientApp.BlockedDescription shows for
 * display-message remedies, and extra remedy properties.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public struct ClientAppRemedyParams
{
    public ClientAppRemedyParams(string actionIdentifier, string message, RemedyProperties properties)
    {
        ActionIdentifier = actionIdentifier;
        Message = message;
        Properties = properties;
    }

    public string ActionIdentifier { get; }

    public string Message { get; }

    public RemedyProperties Properties { get; }
}
