using System;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the tokens of a session and tells everyone interested when they change.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        private AuthenticationData _authenticationData;
        private AuthorizationData _authorizationData;

        public event ClaimsTokenUpdated OnClaimsTokenUpdated;
        public event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        public event Action OnClaimsTokenExpired;

        /// <summary>
        /// The gateways of a site changed (gateway config relay); the site configuration has to be rebuilt.
        /// </summary>
        public event Action? OnGatewaysUpdated;

        public TokenValidity EntitlementTokensValidity { get; set; }

        public TokenValidity ClaimsTokenValidity { get; set; }

        public (string, string, string, string)? SendLogs { get; set; }

        public AuthenticationData AuthenticationData
        {
            get => _authenticationData;
            set
            {
                _authenticationData = value;
                if (value == null)
                {
                    return;
                }

                ClaimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public ClaimsToken ClaimsToken
        {
            get => _authenticationData?.ClaimsToken;
            set
            {
                if (value == null)
                {
                    if (_authenticationData != null)
                    {
                        _authenticationData.ClaimsToken = null;
                    }

                    return;
                }

                _authenticationData ??= new AuthenticationData();
                _authenticationData.ClaimsToken = value;
                ClaimsTokenValidity = TokenValidity.Valid;
                OnClaimsTokenUpdated?.Invoke(_authenticationData);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get => _authorizationData;
            set
            {
                _authorizationData = value;
                if (value == null)
                {
                    return;
                }

                EntitlementTokensValidity = TokenValidity.Valid;
                var handlers = OnEntitlementTokensUpdated?.GetInvocationList().Cast<EntitlementTokensUpdated>();
                if (handlers != null)
                {
                    Task.WhenAll(handlers.Select(handler => handler(value))).GetAwaiter().GetResult();
                }
            }
        }

        public EntitlementToken GetEntitlementToken(string site)
        {
            return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == site);
        }

        public bool RefreshClaimsToken(string tokenId)
        {
            if (ClaimsToken?.Info.TokenId != tokenId)
            {
                return false;
            }

            Log.Info($"Claims token [{tokenId}] needs to be refreshed.");
            ClaimsTokenValidity = TokenValidity.NeedsRefresh;
            return true;
        }

        public bool UpdateTokenId(string tokenId, int timeLeft)
        {
            var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;

            if (ClaimsToken?.Info.TokenId == tokenId)
            {
                Log.Info($"Claims token [{tokenId}] is {validity}.");
                ClaimsTokenValidity = validity;
                if (validity == TokenValidity.Expired)
                {
                    OnClaimsTokenExpired?.Invoke();
                }

                return true;
            }

            if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
            {
                Log.Info($"Entitlement token [{tokenId}] is {validity}.");
                EntitlementTokensValidity = validity;
                return true;
            }

            return false;
        }

        public void CleanUp()
        {
            _authenticationData = null;
            _authorizationData = null;
            SendLogs = null;
        }

        public void GatewaysUpdated()
        {
            OnGatewaysUpdated?.Invoke();
        }
    }
}
