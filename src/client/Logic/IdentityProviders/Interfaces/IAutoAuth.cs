/*
 * Read-only AutoAuth flag, a capability interface for identity provider types.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    public interface IAutoAuth
    {
        bool AutoAuth { get; }
    }
}
