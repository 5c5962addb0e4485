/*
 * Turns one ClientAppRemedy into the consumable object the user-action layer displays. The
 * remedy's type string is parsed through RemedyType, and the result is compared by value against
 * the four known kinds to pick a factory. Each factory passes on the message, action identifier
 * and group id. Every kind except a display message also gets the Properties bag. A type that
 * matches none of the kinds ends in an exception rather than a default consumable.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using ClientAppRemedy = Shared.Client.Logic.Components.ClientApps.Types.ClientAppRemedy;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public static class RemedyCreation
{
    public static IConsumable CreateConsumable(ClientAppRemedy clientAppRemedy)
    {
        ClientAppRemedyParams appRemedyParams = clientAppRemedy.Params;
        var remedyType = RemedyType.GetRemedyType(clientAppRemedy.Type);
        // Equals is needed here: each RemedyType property builds a new instance, so reference
        // comparison would never match.
        if (remedyType.Equals(RemedyType.DisplayMessage))
            return CreateDisplayMessage(appRemedyParams, clientAppRemedy.GroupId);
        if (remedyType.Equals(RemedyType.Otp))
            return CreateOtp(appRemedyParams, clientAppRemedy.GroupId);
        if (remedyType.Equals(RemedyType.Reason))
            return CreateReason(appRemedyParams, clientAppRemedy.GroupId);
        if (remedyType.Equals(RemedyType.Password))
            return CreatePasswordAuthentication(appRemedyParams, clientAppRemedy.GroupId);

        // For example, a type of "Foo" or "reason" parses to Unknown, matches no branch and
        // throws, which stops the grouped and single setup in AppInteraction.
        throw new InvalidDataException($"Could not parse remedy type '{clientAppRemedy.Type}'");
    }

    private static RemedyDisplayMessage CreateDisplayMessage(ClientAppRemedyParams appRemedyParams, string groupId)
    {
        return new RemedyDisplayMessage(appRemedyParams.Message, appRemedyParams.ActionIdentifier, groupId);
    }

    private static RemedyOtp CreateOtp(ClientAppRemedyParams appRemedyParams, string groupId)
    {
        return new RemedyOtp(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier,
            groupId);
    }

    private static RemedyReason CreateReason(ClientAppRemedyParams appRemedyParams, string groupId)
    {
        return new RemedyReason(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier,
            groupId);
    }

    private static RemedyEnterPassword CreatePasswordAuthentication(ClientAppRemedyParams appRemedyParams, string groupId)
    {
        return new RemedyEnterPassword(appRemedyParams.Message, appRemedyParams.Properties,
            appRemedyParams.ActionIdentifier, groupId);
    }
}
