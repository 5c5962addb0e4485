using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// OpenID Connect: refreshes the tokens with the stored refresh token, or runs the authorization code flow with
    /// PKCE through the browser, which brings the code to http://localhost:29001/oidc.
    /// </summary>
    public class OidcHandler : ProviderHandler, IAutoAuth
    {
        private static readonly string RedirectUri = $"http://localhost:{CallbackPort}/oidc";
        private static readonly HttpClient HttpClient = new();

        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly AppSettings _appSettings;
        private readonly bool _isRemedy;
        private OidcService? _service;
        private Action? _onTokenReceived;
        private string? _authorizationEndpoint;
        private string? _tokenEndpoint;
        private string? _codeVerifier;

        public OidcHandler(OidcProvider provider, ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler, AppSettings appSettings, bool isRemedy)
            : base(provider)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _appSettings = appSettings;
            _isRemedy = isRemedy;
        }

        public bool AutoAuth => _appSettings.AutoSaml;

        private OidcProvider OidcProvider => (OidcProvider)Provider;

        /// <summary>
        /// Returns true when the stored refresh token gave new tokens. Otherwise opens the browser and returns false;
        /// <paramref name="onTokenReceived"/> follows once the code is exchanged. For OIDC
        /// <paramref name="isDeviceAuthorization"/> means "switch user": the identity provider lets the user choose
        /// the account.
        /// </summary>
        public override bool RenewToken(Action onTokenReceived, Guid? liveAppInstance = null,
            bool isDeviceAuthorization = false, bool autoLogin = false)
        {
            ResolveEndpoints();

            if (!isDeviceAuthorization && !_isRemedy && !string.IsNullOrEmpty(OidcProvider.RefreshToken)
                && RefreshTokens())
            {
                return true;
            }

            _onTokenReceived = onTokenReceived;
            _service = new OidcService(AutoAuth);
            _service.OnAuthCodeReceived += HandleAuthCodeReceivedAsync;
            StartCallbackServer(_service);

            OpenAuthorization(isDeviceAuthorization, liveAppInstance);
            return false;
        }

        public void Retry(bool switchUser, Guid? liveAppInstance)
        {
            OpenAuthorization(switchUser, liveAppInstance);
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewOidcTokenAction(Provider.Name);
        }

        public override void CleanUp()
        {
            if (_service != null)
            {
                _service.OnAuthCodeReceived -= HandleAuthCodeReceivedAsync;
                _service = null;
            }

            _onTokenReceived = null;
            base.CleanUp();
        }

        /// <summary>
        /// The endpoints as the controller gives them; without a token endpoint the authorization URL is the issuer
        /// and both come from its discovery document.
        /// </summary>
        private void ResolveEndpoints()
        {
            if (_tokenEndpoint != null)
            {
                return;
            }

            if (string.IsNullOrEmpty(OidcProvider.AuthUrl) || string.IsNullOrEmpty(OidcProvider.ClientId))
            {
                Log.Warn($"The OIDC provider '{Provider.Name}' has no authorization URL or client id.");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }

            if (!string.IsNullOrEmpty(OidcProvider.TokenUrl))
            {
                _authorizationEndpoint = OidcProvider.AuthUrl;
                _tokenEndpoint = OidcProvider.TokenUrl;
                return;
            }

            var discoveryUrl = OidcProvider.AuthUrl.TrimEnd('/') + "/.well-known/openid-configuration";
            Log.Info($"Fetching the OIDC configuration '{discoveryUrl}'.");
            try
            {
                using var response = HttpClient.Send(new HttpRequestMessage(HttpMethod.Get, discoveryUrl));
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warn($"The OIDC configuration could not be fetched: HTTP {(int)response.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
                }

                using var document = JsonDocument.Parse(response.Content.ReadAsStream());
                _authorizationEndpoint = document.RootElement.GetProperty("authorization_endpoint").GetString();
                _tokenEndpoint = document.RootElement.GetProperty("token_endpoint").GetString();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                Log.Warn($"The OIDC configuration could not be fetched: {e.Message}");
                throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                Log.Warn($"The OIDC configuration is not valid: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        private bool RefreshTokens()
        {
            Log.Info("Refreshing the OIDC tokens.");
            try
            {
                SetTokens(RequestTokens(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = OidcProvider.RefreshToken,
                    ["client_id"] = OidcProvider.ClientId
                }));
            }
            catch (OidcException e)
            {
                Log.Warn($"Refreshing the OIDC tokens failed: {e.Message}");
                OidcProvider.RefreshToken = null;
                return false;
            }

            return OidcProvider.HasTokens;
        }

        private void OpenAuthorization(bool switchUser, Guid? liveAppInstance)
        {
            _codeVerifier = RandomString();
            var codeChallenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(_codeVerifier)));
            var scope = string.IsNullOrEmpty(OidcProvider.Scope) ? "openid" : OidcProvider.Scope;

            var url = new StringBuilder(_authorizationEndpoint)
                .Append(_authorizationEndpoint.Contains('?') ? '&' : '?')
                .Append("response_type=code")
                .Append("&client_id=").Append(Uri.EscapeDataString(OidcProvider.ClientId))
                .Append("&redirect_uri=").Append(Uri.EscapeDataString(RedirectUri))
                .Append("&scope=").Append(Uri.EscapeDataString(scope))
                .Append("&state=").Append(RandomString())
                .Append("&nonce=").Append(RandomString())
                .Append("&code_challenge=").Append(codeChallenge)
                .Append("&code_challenge_method=S256");
            if (switchUser)
            {
                url.Append("&prompt=select_account");
            }
            else if (_isRemedy)
            {
                url.Append("&prompt=login");
            }

            _externalAuthenticationHandler.Open(url.ToString(), liveAppInstance);
        }

        /// <exception cref="OidcException">The code could not be exchanged.</exception>
        private Task HandleAuthCodeReceivedAsync(string code)
        {
            var onTokenReceived = _onTokenReceived;
            if (onTokenReceived == null)
            {
                Log.Warn("OIDC code received, but no login is waiting for it.");
                return Task.CompletedTask;
            }

            Log.Info("OIDC authorization code received.");
            SetTokens(RequestTokens(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = RedirectUri,
                ["client_id"] = OidcProvider.ClientId,
                ["code_verifier"] = _codeVerifier
            }));

            _onTokenReceived = null;
            onTokenReceived();
            return Task.CompletedTask;
        }

        /// <exception cref="OidcException">The token endpoint failed or refused.</exception>
        private JsonElement RequestTokens(Dictionary<string, string> form)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _tokenEndpoint)
                {
                    Content = new FormUrlEncodedContent(form)
                };
                using var response = HttpClient.Send(request);
                using var document = JsonDocument.Parse(response.Content.ReadAsStream());
                var result = document.RootElement.Clone();
                if (!response.IsSuccessStatusCode)
                {
                    var error = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var e)
                        ? e.GetString()
                        : $"HTTP {(int)response.StatusCode}";
                    var description = result.ValueKind == JsonValueKind.Object
                                      && result.TryGetProperty("error_description", out var d)
                        ? d.GetString()
                        : null;
                    throw new OidcException(description == null ? error : $"{error}: {description}");
                }

                return result;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
            {
                throw new OidcException($"The OIDC token request failed: {e.Message}");
            }
        }

        private void SetTokens(JsonElement tokens)
        {
            OidcProvider.IdToken = ReadString(tokens, "id_token");
            OidcProvider.AccessToken = ReadString(tokens, "access_token");
            OidcProvider.RefreshToken = ReadString(tokens, "refresh_token") ?? OidcProvider.RefreshToken;
            OidcProvider.Username = ReadUsername(OidcProvider.IdToken) ?? OidcProvider.Username;

            if (string.IsNullOrEmpty(OidcProvider.RefreshToken))
            {
                return;
            }

            var refreshToken = new OidcRefreshToken
            {
                Username = OidcProvider.Username,
                RefreshToken = OidcProvider.RefreshToken
            };
            _secureStorage.StoreOidcRefreshToken(Provider.Name, refreshToken.ToJson());
        }

        private static string? ReadString(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
                                                             && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// The user of the id token: preferred_username, else email, else sub. The signature is not checked here;
        /// the controller validates the token.
        /// </summary>
        private static string? ReadUsername(string? idToken)
        {
            var parts = idToken?.Split('.');
            if (parts == null || parts.Length < 2)
            {
                return null;
            }

            try
            {
                using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
                return ReadString(payload.RootElement, "preferred_username")
                       ?? ReadString(payload.RootElement, "email")
                       ?? ReadString(payload.RootElement, "sub");
            }
            catch (Exception e) when (e is FormatException or JsonException)
            {
                Log.Debug($"Could not read the id token: {e.Message}");
                return null;
            }
        }

        private static string RandomString()
        {
            return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        }
    }
}
