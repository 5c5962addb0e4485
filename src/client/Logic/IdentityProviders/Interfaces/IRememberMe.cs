/*
 * Read-write RememberMe flag that identity provider types can implement.
 */
namespace Shared.Client.Logic.IdentityProviders.Interfaces
{
    public interface IRememberMe
    {
        bool RememberMe { get; set; }
    }
}
