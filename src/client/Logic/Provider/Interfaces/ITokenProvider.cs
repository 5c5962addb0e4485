/*
 * Holds authentication, claims and authorization data together with validity states. It raises
 * events when claims or entitlements update and when the claims token expires. It also refreshes
 * or re-identifies a token and hands out entitlement tokens per site.
 */
using System;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdated(Components.Sites.Types.SiteConfig siteConfig);

    /// <summary>
    /// Valid is 0, so an unassigned TokenValidity field reads as Valid.
    /// </summary>
    public enum TokenValidity
    {
        Valid,
        Expiring,
        Expired,
        NeedsRefresh
    }

    public interface ITokenProvider
    {
        event ClaimsTokenUpdated OnClaimsTokenUpdated;
        event EntitlementTokensUpdated OnEntitlementTokensUpdated;

        event Action OnClaimsTokenExpired;

        AuthenticationData AuthenticationData { get; set; }

        ClaimsToken ClaimsToken { get; set; }

        AuthorizationData AuthorizationData { get; set; }

        TokenValidity EntitlementTokensValidity { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }

        EntitlementToken GetEntitlementToken(string site);

        bool RefreshClaimsToken(string tokenId);

        bool UpdateTokenId(string tokenId, int timeLeft);

        void CleanUp();

        (string, string, string, string)? SendLogs { get; set; }

        void GatewaysUpdated();
    }
}
