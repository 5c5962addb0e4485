/*
 * Query helpers over action sequences that treat a null sequence as empty: one returns the first
 * login action or null, the other a new list of all user actions.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionExtensions
{
    public static ILoginAction FindFirstLoginAction(this IEnumerable<IAction> actions)
    {
        return actions.OrEmptyIfNull().OfType<ILoginAction>().FirstOrDefault();
    }

    public static List<IUserAction> GetUserActions(this IEnumerable<IAction> actions)
    {
        return actions.OrEmptyIfNull().OfType<IUserAction>().ToList();
    }

    public static void SetAutoLoginOngoingIfApplicable(this ILoginAction action, bool autoLoginOngoing)
    {
        // Only AuthenticationLoginAction carries AutoLoginOngoing; other login actions are left
        // unchanged.
        if (action is AuthenticationLoginAction loginAction)
        {
            loginAction.AutoLoginOngoing = autoLoginOngoing;
        }
    }
}
