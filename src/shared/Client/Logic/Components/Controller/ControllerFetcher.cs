using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The REST calls of the controller API, one method per endpoint.
/// </summary>
public class ControllerFetcher(IRestFetcher restFetcher) : IControllerFetcher
{
    private const string CaCertificateLocation = "get:/certificate/ca";
    private const string NextCaCertificateLocation = "get:/certificate/ca/next";
    private const string SignCertificateLocation = "post:/certificate/sign";
    private const string IdentityProvidersLocation = "get:/identity-providers/names";
    private const string AuthenticationLocation = "post:/authentication";
    private const string OnBoardingOtpInitializationLocation = "post:/authentication/otp/initialize";
    private const string OnBoardingOtpLocation = "post:/authentication/otp";
    private const string RefreshLocation = "post:/authentication/refresh";
    private const string AuthorizationLocation = "post:/authorization";
    private const string OtpInitializationLocation = "post:/claims-token/otp/initialize";
    private const string OtpLocation = "post:/claims-token/otp";
    private const string EnterPasswordLocation = "post:/claims-token/password";
    private const string DownloadScriptsLocation = "post:/device-scripts/download";
    private const string UploadLogsPath = "/logs";
    private const string LogoutLocation = "post:/logout";

    private readonly IRestFetcher _restFetcher = restFetcher;

    public void Connect()
    {
        _restFetcher.Connect();
    }

    public void ResetConnection()
    {
        _restFetcher.ResetConnection();
    }

    public void Dispose()
    {
        _restFetcher.Dispose();
    }

    public string GetCaCertificate()
    {
        return Require(_restFetcher.Fetch<CertificateResponseContract, object?>(CaCertificateLocation, null, null),
            CaCertificateLocation).Certificate;
    }

    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
        return Require(_restFetcher.Fetch<CertificateResponseContract, object?>(NextCaCertificateLocation, null,
            CreateHeader(claimsToken)), NextCaCertificateLocation).Certificate;
    }

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
    {
        var request = new SignCertificateRequestContract { PublicKey = publicKey };
        return Require(_restFetcher.Fetch<CertificateResponseContract, SignCertificateRequestContract>(
            SignCertificateLocation, request, CreateHeader(claimsToken)), SignCertificateLocation).Certificate;
    }

    public ProviderNameObject GetProviderByName(string name)
    {
        return GetProviders().Find(provider => string.Equals(provider.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public ProviderNameObject GetProviderById(Guid id)
    {
        return GetProviders().Find(provider => provider.Id == id);
    }

    private List<ProviderNameObject> GetProviders()
    {
        var response = _restFetcher.Fetch<IdentityProvidersResponseContract, object?>(IdentityProvidersLocation, null, null);
        return response?.Data ?? new List<ProviderNameObject>();
    }

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
    {
        var request = FillAuthenticationRequest(new AuthenticationRequestContract(), provider, deviceInfo);
        request.OnBoardingCookie = onBoardingCookie;

        var response = _restFetcher.Fetch<AuthenticationResponseContract, AuthenticationRequestContract>(
            AuthenticationLocation, request, CreateHeader(claimsToken));
        return ToAuthenticationData(Require(response, AuthenticationLocation));
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        var request = FillAuthenticationRequest(new AuthenticationRequestContract(), provider, deviceInfo);
        var response = _restFetcher.Fetch<OtpInitializationResponseContract, AuthenticationRequestContract>(
            OnBoardingOtpInitializationLocation, request, null);
        return Require(response, OnBoardingOtpInitializationLocation).ToSeed();
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo,
        string otp, string onBoardingRadiusState, int extraTimeout = 0)
    {
        var request = FillAuthenticationRequest(new OnBoardingOtpRequestContract(), provider, deviceInfo);
        request.Otp = otp;
        request.State = onBoardingRadiusState;

        var response = _restFetcher.Fetch<AuthenticationResponseContract, OnBoardingOtpRequestContract>(
            OnBoardingOtpLocation, request, CreateHeader(claimsToken), extraTimeout);
        return ToAuthenticationData(Require(response, OnBoardingOtpLocation));
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        var response = _restFetcher.Fetch<ClaimsTokenResponseContract, object?>(RefreshLocation, null,
            CreateHeader(claimsToken));
        return TokenParser.ParseClaimsToken(Require(response, RefreshLocation).ClaimsToken);
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
    {
        var request = new AuthorizationRequestContract
        {
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
        };

        AuthorizationResponseContract response;
        try
        {
            response = Require(_restFetcher.Fetch<AuthorizationResponseContract, AuthorizationRequestContract>(
                AuthorizationLocation, request, CreateHeader(claimsToken)), AuthorizationLocation);
        }
        catch (HttpUnauthorizedException e)
        {
            throw new InvalidClaimsTokenException($"The controller did not accept the claims token: {e.Message}");
        }

        var tokens = (response.EntitlementTokens ?? new List<string>()).Select(TokenParser.ParseEntitlementToken).ToList();
        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            ClaimsToken = string.IsNullOrEmpty(response.ClaimsToken) ? null : TokenParser.ParseClaimsToken(response.ClaimsToken),
            MessageOfTheDay = response.MessageOfTheDay,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            RingfenceRules = response.RingfenceRules,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            HelpUrl = response.HelpUrl,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate
        };
    }

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        var request = new OtpInitializationRequestContract { ProviderId = providerId, UserPassword = password };
        var response = _restFetcher.Fetch<OtpInitializationResponseContract, OtpInitializationRequestContract>(
            OtpInitializationLocation, request, CreateHeader(claimsToken));
        return Require(response, OtpInitializationLocation).ToSeed();
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        var request = new OtpAuthenticationRequestContract
        {
            ProviderId = info.RemedyProperties.ProviderId,
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            Otp = info.Otp,
            State = info.State
        };

        var response = _restFetcher.Fetch<ClaimsTokenResponseContract, OtpAuthenticationRequestContract>(
            OtpLocation, request, CreateHeader(claimsToken), info.Timeout);
        return ParseOptionalClaimsToken(response);
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        var request = new EnterPasswordRequestContract
        {
            ProviderId = info.RemedyProperties.ProviderId,
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            Password = info.Password,
            SamlResponse = info.SamlToken,
            IdToken = info.IdToken,
            AccessToken = info.AccessToken,
            SignedData = info.SignedData
        };

        var response = _restFetcher.Fetch<ClaimsTokenResponseContract, EnterPasswordRequestContract>(
            EnterPasswordLocation, request, CreateHeader(claimsToken));
        return ParseOptionalClaimsToken(response);
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
    {
        var request = new DownloadScriptsRequestContract { Names = scriptsToDownload.ToList() };
        return _restFetcher.Fetch<List<DeviceScriptFileContract>, DownloadScriptsRequestContract>(
            DownloadScriptsLocation, request, CreateHeader(claimsToken));
    }

    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
    {
        var uri = $"{UploadLogsPath}?id={Uri.EscapeDataString(id)}&hostname={Uri.EscapeDataString(hostname)}";
        _restFetcher.Upload(uri, filePath, CreateHeader(claimsToken));
    }

    public void Logout(ClaimsToken claimsToken)
    {
        _restFetcher.Fetch<object, object?>(LogoutLocation, null, CreateHeader(claimsToken));
    }

    private static AuthorizationHeader? CreateHeader(ClaimsToken? claimsToken)
    {
        return claimsToken == null ? null : new AuthorizationHeader("Bearer " + claimsToken.Token);
    }

    private static T FillAuthenticationRequest<T>(T request, IdentityProvider provider, DeviceInfo deviceInfo)
        where T : AuthenticationRequestContract
    {
        request.ProviderName = provider.Name;
        request.DeviceId = deviceInfo.DeviceId;
        request.Hostname = deviceInfo.MachineName;
        request.Platform = deviceInfo.Platform;
        request.Username = provider.Username;

        switch (provider)
        {
            case CredentialProvider credentialProvider:
                request.Password = credentialProvider.Credentials?.Password;
                break;
            case SamlProvider samlProvider:
                request.SamlResponse = samlProvider.Token;
                break;
            case OidcProvider oidcProvider:
                request.IdToken = oidcProvider.IdToken;
                request.AccessToken = oidcProvider.AccessToken;
                break;
            case CertificateProvider certificateProvider:
                // The login handler signs before the login; a renewal signs here, with the PIN given for it.
                if (certificateProvider.SignedData == null)
                {
                    certificateProvider.CreateSignedData(certificateProvider.RenewalPin);
                }

                request.SignedData = certificateProvider.SignedData;
                break;
        }

        return request;
    }

    private static AuthenticationData ToAuthenticationData(AuthenticationResponseContract response)
    {
        return new AuthenticationData
        {
            ClaimsToken = TokenParser.ParseClaimsToken(response.ClaimsToken),
            OnBoardingCookie = string.IsNullOrEmpty(response.OnBoardingCookie) ? null : response.OnBoardingCookie,
            PasswordWarning = response.PasswordWarning,
            OnDemandClaims = response.OnDemandClaims ?? new List<OnDemandClaimContract>(),
            DeviceScriptChecksums = response.DeviceScripts ?? new List<DeviceScriptChecksumContract>(),
            InactivityTimeoutMinutes = response.InactivityTimeoutMinutes,
            NetworkInactivityTimeoutEnabled = response.NetworkInactivityTimeoutEnabled
        };
    }

    private static ClaimsToken? ParseOptionalClaimsToken(ClaimsTokenResponseContract? response)
    {
        return string.IsNullOrEmpty(response?.ClaimsToken) ? null : TokenParser.ParseClaimsToken(response.ClaimsToken);
    }

    private static T Require<T>(T? response, string location) where T : class
    {
        return response ?? throw new FormatException($"Empty response from the controller for '{location}'.");
    }
}
