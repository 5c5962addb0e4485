/*
 * Runs the login sequence against a controller. It first connects and checks the controller's CA
 * certificate, then resolves the identity provider by name. It then authenticates for a claims
 * token, optionally completing on-boarding with an OTP, and finally fetches entitlement tokens and
 * a VPN certificate. InitializeController must run first because it sets _controllerUrl and
 * _identityProvider, which ValidateOperation checks before the later steps. Network, HTTP,
 * certificate and JSON exceptions are translated into ErrorMessageException or
 * IOErrorMessageException carrying display messages, and many of these paths also raise
 * OnCollectiveFailoverTriggered. When a request fails with an invalid CA, the code calls
 * controllerApi.MigrateNextCaCertificate and, if that returns true, repeats the request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using DnsClient.Protocol;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The requireCaCertificateInSystemStorage flag is only forwarded to
/// certificateProvider.RetrieveCaCertificate when a controller is set.
/// </summary>
public class ControllerLoginApi(
    IControllerApi controllerApi,
    ICertificateProvider certificateProvider,
    ISecureStorage secureStorage,
    ITokenProvider tokenProvider,
    bool requireCaCertificateInSystemStorage
    ) : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// Raised on connection, HTTP, API-version and parsing failures in most login steps.
    /// LoginControllerAsync does not raise it for certificate, unauthorized, precondition-failed,
    /// see-other or cryptographic failures, and RetrieveEntitlementToken does not raise it for an
    /// invalid claims token.
    /// </summary>
    public event Action OnCollectiveFailoverTriggered;

    /// <summary>
    /// Set by SetNewController and cleared by CleanUp; ValidateOperation requires it for every
    /// login step.
    /// </summary>
    private ControllerUrl _controllerUrl;
    /// <summary>
    /// Assigned only after InitializeController fully succeeds, replaced by LoginAsync with the
    /// provider from LoginData, and required by ValidateOperation(true).
    /// </summary>
    private IdentityProvider _identityProvider;

    /// <summary>
    /// Two seconds, used as the query timeout on desktop and as the cancellation delay for the
    /// mobile resolver.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Clears the claims token and authorization data held by tokenProvider as well as the
    /// certificate provider's login tokens. LoginAsync calls it on each of its failure branches,
    /// and CleanUp calls it too.
    /// </summary>
    private void CleanLoginTokens()
    {
        tokenProvider.ClaimsToken = null;
        tokenProvider.AuthorizationData = null;
        certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// With the default argument only the controller URL is required; checkAll additionally
    /// requires an identity provider. Either check throws InvalidOperationException with no message
    /// after logging.
    /// </summary>
    private void ValidateOperation(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider == null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True only when a controller URL and an identity provider are set and controllerApi reports
    /// itself initialized.
    /// </summary>
    public bool IsControllerInitialized()
    {
        return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
    }

    /// <summary>
    /// The fingerprint check runs only when SetNewController yields a newly retrieved certificate.
    /// If the certificate was already stored, or was dropped after a CA migration, the check is
    /// skipped. _controllerUrl is already set even when a later step throws.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
        string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate,
        out string newCertificateFingerprint)
    {
        newCertificateFingerprint = null;
        SetNewController(controllerUrl, out newCertificate);

        if (!string.IsNullOrEmpty(newCertificate))
        {
            // A freshly retrieved certificate with no expected fingerprint is rejected rather than
            // trusted.
            if (string.IsNullOrEmpty(caFingerprint))
            {
                Log.Warn("No certificate found for the controller. " +
                         "Maybe it's removed from keychain or the keychain is not functional.");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            var certificateFingerprint = newCertificate.GetSha256ThumbprintLower();
            if (!CheckFingerprints(certificateFingerprint, caFingerprint, nextCaFingerprint,
                    out newCertificateFingerprint))
            {
                // Reset because CheckFingerprints writes nextCaFingerprint into the out value even
                // when nothing matched.
                newCertificateFingerprint = null;
                Log.Warn("CA fingerprint does not match the one from the URL. " +
                         $"URL: {caFingerprint}, Controller: {certificateFingerprint}\n" +
                         $"Full Certificate: {newCertificate}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            Log.Info($"CA fingerprint verified.");
        }

        identityProvider = FetchIdentityProvider(identityProviderName);
        Log.Info($"Identity Provider {identityProviderName} found.");
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Compares case-insensitively, first against the current fingerprint and then against the next
    /// one. Example: with controller "ab12", caFingerprint "AB12" and nextCaFingerprint "cd34", it
    /// returns true with "AB12". With caFingerprint "ef56" and nextCaFingerprint "AB12", it returns
    /// true with "AB12". With an empty nextCaFingerprint, it returns false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
        string nextCaFingerprint, out string matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) &&
               caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    private void SetNewController(ControllerUrl controllerUrl, out string newCertificate)
    {
        // Stored before any network call, so the URL stays set even if retrieval or initialization
        // fails below.
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");
        try
        {
            newCertificate =
                    certificateProvider.RetrieveCaCertificate(controllerUrl, controllerApi, secureStorage,
                        requireCaCertificateInSystemStorage);
            try
            {
                // Falls back to the certificate already held by certificateProvider when nothing
                // new was retrieved.
                controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
            }
            catch (CertificateInvalidException e)
            {
                // Cleared so that, after a migration to the next CA, InitializeController skips
                // the fingerprint comparison.
                newCertificate = null;
                // Only an invalid CA that can be migrated to the next CA certificate is tolerated;
                // every other certificate error becomes InvalidCertificateError.
                if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            newCertificate = null;
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. " +
                      $"Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Any status below 500 is reported as NotAController; 500 and above map to
            // InternalError.
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            throw new IOErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// A null contract from the controller means the name is unknown and yields
    /// InvalidIdentityProvider. HTTP errors are split at status 500 in the same way as in
    /// SetNewController.
    /// </summary>
    private IdentityProvider FetchIdentityProvider(string identityProviderName)
    {
        try
        {
            var providerContract = controllerApi.FetchIdentityProviderByName(identityProviderName);
            if (providerContract == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return IdentityProvider.CreateDefaultProviderFromContract(providerContract);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Only the controller URL is validated here, because the identity provider is taken from
    /// loginData. The steps run in a fixed order: claims token, then entitlement tokens, then VPN
    /// certificate. Each caught failure clears all login tokens before rethrowing; exceptions that
    /// match none of these clauses propagate without clearing.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        ValidateOperation();
        _identityProvider = loginData.IdentityProvider;
        Log.Info($"Logging in using '{_identityProvider.Name}'.");

        try
        {
            await LoginControllerAsync(loginData, displayMessages);

            RetrieveEntitlementToken(loginData);
            UpdateVpnCertificate();
            Log.Debug($"Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ErrorMessageException)
        {
            Log.Debug($"Failed to login.");
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            Log.Info($"Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Clears the certificate provider's login tokens before requesting a claims token. A null
    /// response throws ArgumentNullException, which the ArgumentException clause below catches, so
    /// it surfaces as PleaseContactYourAdministrator with failover raised.
    /// </summary>
    private async Task LoginControllerAsync([NotNull] LoginData loginData,
        AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");
        certificateProvider.CleanLoginTokens();

        try
        {
            var response =
                await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider)
                    .ConfigureAwait(false);
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException e)
        {
            // On an invalid CA that migrates successfully, the whole method is repeated, which
            // clears the certificate login tokens again.
            if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                throw;
            }

            await LoginControllerAsync(loginData, authenticationDisplayMessage).ConfigureAwait(false);
        }
        catch (HttpSeeOtherException)
        {
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            // Converted to ApiVersionIncompatibleException, which LoginAsync maps to
            // ApiIncompatibleError after clearing tokens.
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
            // The current identity provider's token is discarded before authentication failure is
            // reported; no failover is raised for this case.
            _identityProvider.DiscardToken();
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException e)
        {
            // The response body is read as an OnBoardingRestErrorContract: OtpRequired leads to
            // the OTP exception, and anything else to OnBoardingFailedError.
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
            if (error.OtpRequired)
            {
                throw new OnBoardingOtpException
                {
                    OtpMessage = error.OtpMessage,
                    Username = error.Username
                };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " +
                     $"{error.Message}");
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (CryptographicException e)
        {
            // The cryptographic error message is shown directly, without failover.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(
                $"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Adds a password-expiry notice to loginData.Consumables only when the controller sent a
    /// warning.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData,
        PasswordWarningContract passwordWarning)
    {
        if (passwordWarning == null)
        {
            return;
        }

        loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
    }

    /// <summary>
    /// Requires both a controller URL and an identity provider. It validates the OTP with the
    /// stored _identityProvider and loginData.OnBoardingOtpSeed, then runs the same entitlement and
    /// VPN steps as LoginAsync. A null response is tolerated. Unlike LoginAsync, it does not clear
    /// login tokens on failure.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        ValidateOperation(true);
        try
        {
            var response = await controllerApi
                .ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled)
                .ConfigureAwait(false);
            AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);
            RetrieveEntitlementToken(loginData);
            UpdateVpnCertificate();
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // For SAML providers the raw NoEntitlementException propagates; other providers get
            // the NoEntitlementToken display message.
            if (loginData.IdentityProvider is SamlProvider)
            {
                throw;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e) when (!isCanceled())
        {
            Log.Error("Connection to controller during on-boarding OTP authentication has failed. " +
                      $"Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException e)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(
                $"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Returns the controller's contract as is, which may be null. An invalid CA that migrates to
    /// the next CA repeats the lookup; any other certificate error becomes IOErrorMessageException.
    /// </summary>
    public ProviderNameObject GetProviderDetails(string providerName)
    {
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                throw new IOErrorMessageException(e.Message);
            }

            return GetProviderDetails(providerName);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Needs both a controller URL and an identity provider. At least one entitlement token counts
    /// as success and updates loginData. Zero tokens raises NoEntitlementException, which
    /// LoginAsync and LoginWithOnBoardingOtpAsync turn into a display message.
    /// </summary>
    private void RetrieveEntitlementToken(LoginData loginData)
    {
        ValidateOperation(true);
        try
        {
            Log.Info("Getting entitlement tokens for the first time.");
            var authorizationData = controllerApi.UpdateEntitlementTokens();
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Debug($"Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
                return;
            }

            Log.Info($"No entitlement token could be retrieved during login.");
            throw new NoEntitlementException();
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// A non-empty message of the day is queued as a full-screen consumable labelled with the
    /// controller host. ForceKeepMeSignedIn becomes null when the controller sent no client
    /// settings.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host,
                authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// A false result from controllerApi.UpdateVpnCertificate is turned into LoginFailed. I/O and
    /// HTTP errors raise failover.
    /// </summary>
    private void UpdateVpnCertificate()
    {
        ValidateOperation(true);
        try
        {
            Log.Info("Updating vpn certificate.");
            if (controllerApi.UpdateVpnCertificate())
            {
                Log.Debug($"Successfully retrieved vpn certificate during login.");
                return;
            }

            Log.Info($"Vpn certificate could not be retrieved during login.");
            throw new ErrorMessageException(DisplayMessages.LoginFailed);
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// No ValidateOperation call is made here, so _identityProvider is passed as is.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
    }

    /// <summary>
    /// Any completed DNS reply counts as responsive, even one without addresses. Every exception,
    /// including one from a null controller URL, yields false.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        try
        {
            // Queries an A record for the controller host with caching disabled, so a cached
            // answer cannot mask an unresponsive resolver.
            var lookupClient = new LookupClient();
            await lookupClient.QueryAsync(
                new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN),
                new DnsQueryAndServerOptions
                {
                    UseCache = false,
                    Timeout = _dnsResponseTimeout
                });
            return true;
        }
        catch (Exception e)
        {
            Log.Debug($"DNS lookup failed: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// On Android and iOS the platform resolver is used instead of DnsClient.
    /// </summary>
    private static bool IsMobile => System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS();

    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        // Reads the host null-safely, so a missing controller URL returns false before any lookup.
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(_dnsResponseTimeout);
            var addresses = await Dns.GetHostAddressesAsync(host, cancellationTokenSource.Token)
                .ConfigureAwait(false);
            // Unlike the desktop path, success here requires at least one resolved address.
            return addresses != null && addresses.Length > 0;
        }
        catch (Exception e)
        {
            Log.Debug($"DNS resolution failed for host '{host}': {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Clears login tokens, forgets the controller and identity provider, and resets controllerApi.
    /// After this, InitializeController must run again before any login.
    /// </summary>
    public void CleanUp()
    {
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        controllerApi.CleanUp();
    }

    public void Dispose()
    {
        CleanUp();
    }
}
