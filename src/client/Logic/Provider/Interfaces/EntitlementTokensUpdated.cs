/*
 * Task-returning callback with AuthorizationData. With several handlers, invocation returns only
 * the last handler's Task.
 */
using System.Threading.Tasks;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate Task EntitlementTokensUpdated(AuthorizationData authorizationData);
}
