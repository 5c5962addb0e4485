/*
 * Wraps a ControllerCoreApi that performs the controller requests, supplying each call with the
 * current claims token, CA certificate and device info from the injected providers, and storing
 * results back into the token provider and secure storage. Authentication runs through
 * UpdateClaimsTokenAsync and HandlePostAuthenticationAsync, which store the authentication data
 * and start a device claims update. UpdateEntitlementTokens then authorizes with the claims token
 * and device claims token. When a request fails because the controller's CA is not accepted,
 * MigrateNextCaCertificate switches the core API and stored data to the next stored CA, and the
 * request is retried once. The core API must be initialized before requests; the OTP and password
 * paths check this explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
{
    /// <summary>
    /// Performs all controller requests. Initialize, Reinitialize and MigrateNextCaCertificate
    /// change the URL and CA certificate it uses.
    /// </summary>
    private readonly ControllerCoreApi _coreApi;
    /// <summary>
    /// Remembered from the last RunDeviceClaimsUpdateAsync so StartScheduledDeviceClaimUpdateAsync
    /// can repeat the update; both stay null until the first run.
    /// </summary>
    private List<OnDemandClaimContract>? _onDemandClaims;
    private List<DeviceScriptChecksumContract>? _deviceScriptChecksums;

    private ISecureStorage SecureStorage { get; }
    private ISystemInformationProvider SystemInformationProvider { get; }
    private ICertificateProvider CertificateProvider { get; }
    private ITokenProvider TokenProvider { get; }
    private Setup.Setup Setup { get; }
    private IDeviceClaimsHandler DeviceClaimsHandler { get; }

    /// <summary>
    /// Only stores dependencies. The override source IP provider and connection timeout go straight
    /// to the core API, which is not usable for requests until Initialize is called.
    /// </summary>
    public ControllerApi
    (
        ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider,
        ICertificateProvider certificateProvider,
        ITokenProvider tokenProvider,
        Setup.Setup setup,
        IDeviceClaimsHandler deviceClaimsHandler,
        OverrideSrcIpProvider overrideSrcIpProvider,
        int connectionTimeout
    )
    {
        SecureStorage = secureStorage;
        SystemInformationProvider = systemInformationProvider;
        CertificateProvider = certificateProvider;
        TokenProvider = tokenProvider;
        Setup = setup;
        DeviceClaimsHandler = deviceClaimsHandler;

        _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
    }

    public bool IsInitialized => _coreApi.IsInitialized;
    /// <summary>
    /// Raised only when authorization returns no entitlement tokens but carries profile settings
    /// that are both admin-controlled and forced.
    /// </summary>
    public event Action<ProfileSettingsContract>? OnForceProfileSettings;

    /// <summary>
    /// Clears both the core API connection state and the device claims handler.
    /// </summary>
    public void CleanUp()
    {
        _coreApi.CleanUp();
        DeviceClaimsHandler.CleanUp();
    }

    public void ResetConnection()
    {
        _coreApi.ResetConnection();
    }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        _coreApi.Initialize(controllerUrl, caCertificate);
    }

    /// <summary>
    /// Unlike Initialize, which takes the CA certificate as an argument, this reuses the CA
    /// currently held by the certificate provider and sets an API version.
    /// </summary>
    public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
    {
        _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, CertificateProvider.CaCertificate);
    }

    public ProviderNameObject FetchIdentityProviderByName(string name)
    {
        return _coreApi.GetIdentityProviderByName(name);
    }

    public ProviderNameObject FetchIdentityProviderById(Guid id)
    {
        return _coreApi.GetIdentityProviderById(id);
    }

    /// <summary>
    /// The lists are cached before the update starts, so a later scheduled update reuses them even
    /// if this run throws.
    /// </summary>
    public async Task RunDeviceClaimsUpdateAsync
    (
        List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction
    )
    {
        _onDemandClaims = onDemandClaims;
        _deviceScriptChecksums = deviceScriptChecksums;
        await DeviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
    }
    
    /// <summary>
    /// Uses the cached lists, which may still be null, and the member DownloadScripts, which reads
    /// the token provider's claims token at download time.
    /// </summary>
    public async Task StartScheduledDeviceClaimUpdateAsync()
    {
        Log.Debug("Starting a scheduled device claim update");
        await DeviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums, DownloadScripts);
    }

    /// <summary>
    /// Looks up a stored on-boarding cookie whose key is derived from the CA certificate, provider
    /// and device info, requests a claims token, then runs post-authentication handling. The
    /// provider's token is discarded only after that handling completes; if anything throws first,
    /// it is kept.
    /// </summary>
    public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
    {
        Log.Info("Retrieving claims token.");

        var caCertificate = CertificateProvider.CaCertificate;
        var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider, SystemInformationProvider.DeviceInfo);
        string? onBoardingCookie = null;
        if (onBoardingKey != null)
        {
            Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
            onBoardingCookie = SecureStorage.FetchOnBoardingCookie(onBoardingKey);
            // An empty stored cookie is normalized to null so the core API sees the same value as
            // when no cookie exists.
            if (string.IsNullOrEmpty(onBoardingCookie))
            {
                Log.Info("No on-boarding cookie found.");
                onBoardingCookie = null;
            }
            else
            {
                Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
            }
        }

        // The existing claims token is sent along with the provider and the optional on-boarding
        // cookie.
        var authenticationData = _coreApi.GetClaimsToken(provider, SystemInformationProvider.DeviceInfo, TokenProvider.ClaimsToken, onBoardingCookie);

        var postAuthResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
        provider.DiscardToken(false);
        return postAuthResponse;
    }

    /// <summary>
    /// Authorizes with the claims token and the device claims token. A non-empty token list is
    /// logged and stored as the new authorization data. An empty list leaves the previous
    /// authorization data in place and may only raise OnForceProfileSettings. In both cases a
    /// returned claims token replaces the stored one.
    /// </summary>
    public AuthorizationData UpdateEntitlementTokens()
    {
        Log.Info("Retrieving entitlement tokens.");
        var authorizationData = _coreApi.Authorize(TokenProvider.ClaimsToken, DeviceClaimsHandler.DeviceClaimsToken);
        if (authorizationData.Tokens.Count > 0)
        {
            Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
            // A SortedSet merges policy names across all site entitlements without duplicates and
            // in order; for example, {"b","a"} and {"a"} log as "a, b".
            var policies = new SortedSet<string>();
            foreach (var siteEntitlement in authorizationData.SiteEntitlements)
            {
                Log.Info(siteEntitlement.ToEntitlementLogString());
                policies.UnionWith(siteEntitlement.Entitlements.SelectMany(entitlement => entitlement.PolicyNames).ToHashSet());
            }

            Log.Info("Policies: " + string.Join(", ", policies));

            var ringfenceRules = authorizationData.RingfenceRules;
            if (ringfenceRules is { Count: > 0 })
            {
                Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
            }

            var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
            if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
            {
                // The log wording carries "not" only when ProxyAutoConfigPersist is false.
                var persistenceInfo = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                         $" It will {persistenceInfo} persist.");
            }
            
            var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
            if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
            {
                Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
            }

            if (authorizationData.ClientSettings != null)
            {
                Log.Info($"Client settings received: {authorizationData.ClientSettings}");
            }

            if (authorizationData.ProfileSettings != null)
            {
                Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
            }
            
            if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
            {
                Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
            }

            // Stored only on this success branch, after all received settings have been logged.
            TokenProvider.AuthorizationData = authorizationData;
        }
        else
        {
            if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
            }
        }
        // Applied whether or not entitlement tokens were received.
        if (authorizationData.ClaimsToken != null)
        {
            TokenProvider.ClaimsToken = authorizationData.ClaimsToken;
        }

        return authorizationData;
    }

    /// <summary>
    /// Without a distinguished name in the claims token, the token is marked expired and false is
    /// returned without contacting the controller.
    /// </summary>
    public bool UpdateVpnCertificate()
    {
        Log.Info("Retrieving VPN certificate.");
        var distinguishedName = TokenProvider.ClaimsToken?.Info.DistinguishedName;
        if (string.IsNullOrEmpty(distinguishedName))
        {
            TokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
            return false;
        }

        if (!RetrieveVpnCertificate())
        {
            Log.Warn("RetrieveVpnCertificate failed");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Depends on UpdateVpnCertificate having checked the claims token first, since the token is
    /// dereferenced here without a null check. The storage name combines the controller URL and
    /// distinguished name, and this instance is passed as the fetcher the certificate provider
    /// calls back into.
    /// </summary>
    private bool RetrieveVpnCertificate()
    {
        var distinguishedName = TokenProvider.ClaimsToken.Info.DistinguishedName;
        var actualStorageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, distinguishedName);
        return CertificateProvider.RetrieveVpnCertificate(this, SecureStorage, actualStorageName);
    }

    /// <summary>
    /// Stores any new on-boarding cookie, carries a password warning into the response, publishes
    /// the authentication data and starts the device claims update.
    /// </summary>
    private async Task<PostAuthenticationResponse> HandlePostAuthenticationAsync(AuthenticationData authenticationData, string? onBoardingKey)
    {
        // Binds downloads to the claims token from this authentication, not to whatever the token
        // provider holds later.
        List<DeviceScriptFileContract>? DownloadScripts(IEnumerable<string> scriptsToDownload)
        {
            return _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload);
        }

        // When the provider gave no key, one is derived from the username in the new claims token,
        // so a cookie issued by the controller can still be stored.
        onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(CertificateProvider.CaCertificate, authenticationData.ClaimsToken.Info.Username, SystemInformationProvider.DeviceInfo);

        var postAuthResponse = new PostAuthenticationResponse();

        // The cookie is stored only when the controller sent one and a key could be derived.
        if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
        {
            Log.Info("A new on-boarding cookie received, storing");
            SecureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
        }

        if (authenticationData.PasswordWarning != null)
        {
            Log.Info("Password expiration warning received.");
            postAuthResponse.PasswordWarning = authenticationData.PasswordWarning;
        }

        Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                 $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                 $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

        // Published before the device claims update starts.
        TokenProvider.AuthenticationData = authenticationData;
        await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums, DownloadScripts);
        return postAuthResponse;
    }

    /// <summary>
    /// Only an invalid-CA certificate error triggers migration, followed by one retry. A failed
    /// migration, another certificate error, or a failure of the retry propagates to the caller.
    /// </summary>
    public ClaimsToken RefreshClaimsToken()
    {
        try
        {
            return _coreApi.RefreshClaimsToken(TokenProvider.ClaimsToken);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !MigrateNextCaCertificate())
            {
                throw;
            }

            return _coreApi.RefreshClaimsToken(TokenProvider.ClaimsToken);
        }
    }

    /// <summary>
    /// Order matters here. The core API switches to the next CA first, while profile fingerprints
    /// and on-boarding key prefixes are still computed from the old CA held by the certificate
    /// provider. The provider's CA is replaced only afterwards; moving that assignment earlier
    /// would make old and new values identical. Returns false and clears any forced certificate
    /// update when no next CA is stored.
    /// </summary>
    public bool MigrateNextCaCertificate()
    {
        var controllerUrl = _coreApi.ControllerUrl;
        Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. Trying the next CA certificate stored in the system.");
        var nextCa = SecureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
        if (string.IsNullOrEmpty(nextCa))
        {
            CertificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            Log.Info("No next CA certificate found.");
            return false;
        }

        _coreApi.Initialize(controllerUrl, nextCa);
        Log.Info("Next CA certificate is in use. Migrating storage.");

        MigrateProfilesCaFingerprints(nextCa);

        var currentOnBoardingKeyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(CertificateProvider.CaCertificate);
        var nextOnBoardingKeyPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCa);

        SecureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, currentOnBoardingKeyPrefix, nextOnBoardingKeyPrefix);

        CertificateProvider.CaCertificate = nextCa;

        // The VPN certificate is forced to update after a successful CA switch.
        CertificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

        return true;
    }

    /// <summary>
    /// The password is sent only for a CredentialProvider; otherwise it is null. Connection and
    /// HTTP errors are logged and return false, as does a null seed. Other exceptions propagate.
    /// </summary>
    public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed? otpSeed)
    {
        Log.Info($"Initializing OTP seed for {providerId}");
        otpSeed = null;
        try
        {
            otpSeed = _coreApi.InitializeOtpSeed(TokenProvider.ClaimsToken, providerId, (identityProvider as CredentialProvider)?.Credentials.Password);
            if (otpSeed != null)
            {
                return true;
            }
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during OTP seed initialization has failed. Reason: " + e.Message);
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during OTP initialization has been rejected." +
                             $" Reason: (HTTP {e.StatusCode}) {e.Message}");
        }

        return false;
    }
    
    /// <summary>
    /// Retries once after a successful CA migration, like RefreshClaimsToken. Connection errors
    /// surface their own message, while HTTP rejections map to the generic internal error message.
    /// </summary>
    public IOtpSeed? InitializeOnBoardingOtpSeed(IdentityProvider provider)
    {
        Log.Info("Initializing on-boarding OTP seed.");

        try
        {
            return _coreApi.InitializeOnBoardingOtpSeed(provider, SystemInformationProvider.DeviceInfo);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !MigrateNextCaCertificate())
            {
                throw;
            }

            return _coreApi.InitializeOnBoardingOtpSeed(provider, SystemInformationProvider.DeviceInfo);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. Reason: " + e.Message);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                             $"Reason: (HTTP {e.StatusCode}) {e.Message}");

            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; every failure is thrown as an exception
    /// rather than returned. A non-CredentialProvider with SendPassword set sends the literal
    /// "push" as the OTP.
    /// </summary>
    public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
    {
        Log.Info($"Sending OTP pin to controller. {info}");

        if (!_coreApi.IsInitialized)
        {
            throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
        }

        if (info.SendPassword)
        {
            CredentialProvider? otpProvider = (identityProvider as CredentialProvider);
            if (otpProvider is not null)
            {
                info.Otp = otpProvider.Credentials.Password;
            }
            else
            {
                info.Otp = "push";
            }
        }

        try
        {
            ClaimsToken? claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(TokenProvider.ClaimsToken, info);
            
            // Cancellation is checked only after the request, so a token obtained for a canceled
            // OTP is dropped rather than stored.
            if (isCanceled.Invoke())
            {
                Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix} but the OTP was canceled by user, so discarding it.");
                return Task.CompletedTask;
            }
            
            if (claimsToken != null)
            {
                Log.Info($"Successfully got a new claims token with OTP for {info.RemedyProperties.ClaimSuffix}.");
                TokenProvider.ClaimsToken = claimsToken;
            }
            else
            {
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during OTP authentication has failed. Reason: " + e.Message);
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            // Only a 401 body is parsed as a RestErrorContract, so that its message can be passed
            // along as error details.
            string? errorDetails = null;
            if (e.StatusCode == 401)
            {
                var restError = Serializer.ToObject<RestErrorContract>(e.Body, null);
                errorDetails = restError.Message;
            }

            // With a State present, 401 or 500 becomes a RadiusReinitializeException. For example,
            // a 500 with State set takes this path, while a 401 without State falls through to an
            // ErrorMessageException carrying the parsed details.
            if (info.State != null && e.StatusCode is 401 or 500)
            {
                throw new RadiusReinitializeException(e, errorDetails);
            }

            Log.Error($"Request to controller during OTP authentication has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            var invalidInput = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
            // The invalid-input flag, together with the Push and FIDO2 flags, selects the message
            // shown to the user.
            var displayMessage = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInput);
            throw new ErrorMessageException(displayMessage, errorDetails);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike ValidateOtpAsync, failures here are reported through errorMessage and a false return
    /// instead of exceptions. A null token from the controller yields the internal error message.
    /// </summary>
    public bool ValidateEnterPassword(EnterPasswordInfo info, out Client.Logic.Components.Ui.Types.ErrorMessage? errorMessage)
    {
        Log.Info($"Sending Password to controller. {info}]");
        errorMessage = null;

        if (!_coreApi.IsInitialized)
        {
            errorMessage = new Client.Logic.Components.Ui.Types.ErrorMessage(DisplayMessages.ControllerConnectionError);
            return false;
        }

        try
        {
            ClaimsToken? claimsToken = _coreApi.GetEnterPasswordClaimsToken(TokenProvider.ClaimsToken, info);
            if (claimsToken != null)
            {
                Log.Info($"Successfully got a new claims token with Password for {info.RemedyProperties.ClaimSuffix}.");
                TokenProvider.ClaimsToken = claimsToken;
                return true;
            }

            errorMessage = new Client.Logic.Components.Ui.Types.ErrorMessage(DisplayMessages.InternalError);
        }
        catch (HttpException e)
        {
            Log.Error("Request to controller during Password authentication has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
           
            var displayMessage = DisplayMessages.InternalError;

            // Only invalid-input statuses get a specific message, chosen by credential type: a
            // non-empty SAML token first, then signed data, otherwise password. Other statuses
            // keep the internal error message.
            if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
            {
                if (!string.IsNullOrEmpty(info.SamlToken))
                {
                    displayMessage = DisplayMessages.SamlFailed;
                }
                else if (info.SignedData != null)
                {
                    displayMessage = DisplayMessages.CertificateFailed;
                }
                else
                {
                    displayMessage = DisplayMessages.InvalidPassword;
                }
            }

            errorMessage = new Client.Logic.Components.Ui.Types.ErrorMessage(displayMessage);
        }
        catch (IOException e)
        {
            Log.Error("Connection to controller during Password authentication has failed. Reason: " + e.Message);
            errorMessage = new Client.Logic.Components.Ui.Types.ErrorMessage(e.Message);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            errorMessage = new Client.Logic.Components.Ui.Types.ErrorMessage(DisplayMessages.InvalidClaimsToken);
        }

        return false;
    }

    /// <summary>
    /// The zip file is deleted in the finally block whether the upload succeeds or throws.
    /// </summary>
    public void UploadLogs(string id, string hostname, string zipPath)
    {
        try
        {
            _coreApi.UploadLogs(TokenProvider.ClaimsToken, zipPath, id, hostname);
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Compares lowercase SHA-256 thumbprints of the current and next CA and skips migration when
    /// either is missing. It must run before the certificate provider's CA is replaced.
    /// </summary>
    private void MigrateProfilesCaFingerprints(string nextCaCertificate)
    {
        var fingerprintCurrent = CertificateProvider.CaCertificate?.GetSha256ThumbprintLower();
        var fingerprintNext = nextCaCertificate?.GetSha256ThumbprintLower();

        if (fingerprintCurrent == null || fingerprintNext == null)
        {
            return;
        }

        Setup.MigrateProfilesCaFingerprints(fingerprintCurrent, fingerprintNext);
    }

    /// <summary>
    /// Signs the given public key using the current claims token, serving as the VPN certificate
    /// fetcher callback used during certificate retrieval.
    /// </summary>
    public string SignVpnCertificate(string rsaPublicKey)
    {
        return _coreApi.SignVpnCertificate(TokenProvider.ClaimsToken, rsaPublicKey);
    }

    /// <summary>
    /// Fetches the CA for an arbitrary controller URL, not necessarily the one the core API is
    /// initialized with.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        return _coreApi.GetCaCertificate(controllerUrl);
    }

    public string? GetNextCaCertificate()
    {
        return _coreApi.GetNextCaCertificate(TokenProvider.ClaimsToken);
    }

    public void Logout()
    {
        _coreApi.Logout(TokenProvider.ClaimsToken);
    }

    /// <summary>
    /// Reads the token provider's claims token at each call, so scheduled updates use whatever
    /// token is current then.
    /// </summary>
    private List<DeviceScriptFileContract>? DownloadScripts(IEnumerable<string> scriptsToDownload)
    {
        return _coreApi.DownloadScripts(TokenProvider.ClaimsToken, scriptsToDownload);
    }
}
