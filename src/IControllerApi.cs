using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Public interface for accessing Controller API functions.
/// </summary>
public interface IControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
{
    /// <summary>
    /// If the Api is Initialized or not, and if its available for use or not.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// For clean up stuff, and allow the client-job to steal the connection.
    /// </summary>
    void CleanUp();

    /// <summary>
    /// Initialize the Api with a Controller Url.
    /// </summary>
    /// <param name="controllerUrl"> Url to the Controller.</param>
    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    /// <summary>
    /// Fetches an identity provider by its name.
    /// </summary>
    /// <param name="name">Name of the identity provider.</param>
    ProviderNameObject FetchIdentityProviderByName(string name);

    /// <summary>
    /// Update claims token. If the provider contains information about being a delegated provider, then a delegated authentication will be performed.
    /// If not, then a single provider authentication and will be performed.
    /// </summary>
    /// <param name="provider">Provider to use when updating the claims token.</param>
    /// <returns>A response containing an UpdateClaimsTokenResult with information about the result of performing the operation.</returns>
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    /// <summary>
    /// Update entitlements tokens associated with the claims token.
    /// </summary>
    /// <returns>The Device Claims received from the Controller, and an array of EntitlementToken.</returns>
    AuthorizationData UpdateEntitlementTokens();

    /// <summary>
    /// Update VPN client certificate for a client.
    /// </summary>
    /// <returns>A boolean indicating if the update was successful or not</returns>
    bool UpdateVpnCertificate();

    /// <summary>
    /// Counterpart to GetNextCaCertificate inherited from ICaCertificateFetcher. It returns only a
    /// bool, so callers learn success or failure but not the reason, just like
    /// UpdateVpnCertificate.
    /// </summary>
    bool MigrateNextCaCertificate();
}
