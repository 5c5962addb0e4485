/*
 * Runs certificate-based login. It loads authentication certificates from secure storage, sorted
 * by priorities that come from the certificate provider or from downloaded provider details, and
 * proposes a default selection. It then takes each input: it refreshes the list, resolves which
 * certificate to use, asks for a PIN when the card needs one, signs data and calls the base
 * LoginAsync. Every path that needs more from the user sets fields on the CertificateLoginAction,
 * calls RequestNewInput and returns. The injected providers' SecureCertificate is shared state:
 * the selection writes it, the PIN cache reads it, and the identity provider setup stores it after
 * a successful sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    private readonly CertificateProvider _provider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly CertificateProvider _certificateProvider;
    /// <summary>
    /// The last loaded list. In service mode, HandleInputAsync picks the preferred certificate from
    /// here, so it holds whatever DefaultActionData or the last refresh loaded.
    /// </summary>
    private List<SecureCertificate> _certificates = [];
    /// <summary>
    /// Taken from the certificate provider at construction. If that is null, DefaultActionData
    /// downloads the priorities. A refresh always downloads them again.
    /// </summary>
    private List<CertificatePrioritiesContract> _certificatePriorities;

    public ConnectCertificateLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi loginApi,
        CertificateProvider provider,
        ISettingsManager settingsManager,
        ISecureStorage secureStorage,
        LoginData loginData,
        CertificateProvider certificateProvider
    ) : base(
        actionCenter,
        appSettings,
        loginApi,
        loginData,
        new CertificateAuthenticationDisplayMessages()
    )
    {
        _provider = provider;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _certificateProvider = certificateProvider;
        _certificatePriorities = _certificateProvider.CertificatePriorities;
    }

    /// <summary>
    /// In service mode auto-login is always allowed. Otherwise both the caller's flag and the
    /// AutoSaml setting must be true.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        if (_settingsManager.IsService)
        {
            return true;
        }

        return allowAutoLogin && AppSettings.AutoSaml;
    }
    
    protected override void HandleCancel(CertificateLoginAction action)
    {
    }
    
    protected override void DefaultActionData(CertificateLoginAction action)
    {
        // The ??= keeps priorities the provider already supplied and downloads them only when none
        // were given.
        _certificatePriorities ??= GetCertificatePriorities();
        _certificates = GetCertificates(out var error);
        if (error != null)
        {
            action.ErrorMessage = error;
        }
        else
        {
            action.Certificates = _certificates;
            // Restores the certificate used before by matching its Id. If the provider has no
            // certificate or its Id is not in the list, cert is null.
            var cert = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);
            action.SelectedCertificate = cert;
            // The provider is overwritten with the match, so it becomes null when nothing matched,
            // even though the action gets a default selection below.
            _certificateProvider.SecureCertificate = cert;
            
            if (_settingsManager.PinCaching)
            {
                action.UsePinCaching = true;
                // The cached PIN is read only for a restored certificate. With no match, the ?.
                // leaves Pin null.
                action.Pin = _certificateProvider.SecureCertificate?.FetchCertificatePin();
            }

            if (cert == null)
            {
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }
        }
    }

    /// <summary>
    /// Picks in this order: the first certificate matching the priorities, then the first smart
    /// card reader certificate, then the first in the list. An empty list gives null. Example: the
    /// list [software cert A, smart card cert B] with no priority match gives B.
    /// </summary>
    private SecureCertificate FindDefaultCertificate(List<SecureCertificate> secureCertificates)
    {
        var result = secureCertificates.GetFirstPrioritizedCertificate(_certificatePriorities);
        
        if (result == null)
        {
            result = secureCertificates.Find(cert => cert.Purpose == SecureCertificatePurpose.SmartCardReader);
        }

        if (result == null)
        {
            result = secureCertificates.FirstOrDefault();
        }
        
        return result;
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        // A refresh reloads priorities and certificates. It keeps the user's selection if its Id
        // still exists and otherwise picks a default. It then asks for input again without logging
        // in. On a load error the action still gets the empty list, together with the error.
        if (action.Refresh)
        {
            action.Refresh = false;
            _certificatePriorities = GetCertificatePriorities();
            _certificates = GetCertificates(out var error);
            if (error != null)
            {
                action.ErrorMessage = error;
            }
            if (!_certificates.Exists(cert => action.SelectedCertificate?.Id == cert.Id))
            {
                action.SelectedCertificate = FindDefaultCertificate(_certificates);
            }

            action.Certificates = _certificates;
            RequestNewInput(action);
            return;
        }

        // Service mode ignores the UI selection. It narrows to certificates whose Name equals the
        // configured name, ignoring case under the current culture, and prefers a priority match
        // among them. If the configured name is empty, the provider keeps the certificate it
        // already has.
        if (_settingsManager.IsService)
        {
            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            if (!string.IsNullOrEmpty(preferredCertificate))
            {
                var preferredCertificates = _certificates
                    .Where(cert => string.Equals(cert.Name, preferredCertificate, StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
                _provider.SecureCertificate = preferredCertificates.GetFirstPrioritizedCertificate(_certificatePriorities) ?? preferredCertificates.FirstOrDefault();
            }
        }
        else
        {
            _provider.SecureCertificate = action.SelectedCertificate;
        }

        if (_provider.SecureCertificate == null)
        {
            Log.Info("No authentication certificate found.");
            action.Pin = null;
            action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
            RequestNewInput(action);
            return;
        }

        // CleanPin resets the PIN to the cached one when caching is on, or to null otherwise.
        if (action.CleanPin)
        {
            action.CleanPin = false;
            action.Pin = _settingsManager.PinCaching ? _provider.SecureCertificate.FetchCertificatePin() : null;
        }
        action.UsePinCaching = _settingsManager.PinCaching;
        // With caching off the PIN dialog flag is cleared on every input. The check below may set
        // it again when the card reports no HardwarePin.
        if (!action.UsePinCaching && action.ShowPinUi)
        {
            action.ShowPinUi = false;
        }

        SmartCardProperties props;
        try
        {
            props = _certificateProvider.GetSmartCardProperties();
        }
        catch (CryptographicException e)
        {
            Log.Error("Error while getting smartcard properties. " + e.Message);
            Log.Debug(e.ToString());
            action.Pin = null;
            action.ErrorMessage = new ErrorMessage(e.Message);
            RequestNewInput(action);
            return;
        }

        // The UI collects a PIN only when caching is on or the card has no HardwarePin. Otherwise
        // signing goes ahead with action.Pin as it is. A cancel clears the PIN and hides the
        // dialog.
        if (action.UsePinCaching || !props.HardwarePin)
        {
            bool pinRequired = props.PinRequired;
            if (action.CancelPinUi)
            {
                action.Pin = null;
                action.ShowPinUi = false;
                action.CancelPinUi = false;
                RequestNewInput(action);
                return;
            }
            if (pinRequired && action.Pin == null)
            {
                // When the dialog is already showing and still no PIN was given, control falls
                // through and signing is tried with a null PIN.
                if (!action.CancelPinUi && !action.ShowPinUi)
                {
                    action.ShowPinUi = true;
                    RequestNewInput(action);
                    return;
                }
            }
        }

        // Cleared first so that a signature from an earlier attempt is not taken as this one's. A
        // null after CreateSignedData means nothing was signed, and the user is asked again.
        _certificateProvider.SignedData = null;
        try
        {
            _certificateProvider.CreateSignedData(action.Pin);
        }
        catch (CryptographicException e)
        {
            Log.Warn("Failed to sign data using certificate: " + e.Message);
            Log.Debug(e.ToString());
            // A signing failure removes the cached PIN, so the same stored PIN is not offered on
            // the next attempt.
            CleanSettings();
            action.ErrorMessage = new ErrorMessage(e.Message);
            action.Pin?.Dispose();
            action.Pin = null;
            RequestNewInput(action);
            return;
        }

        if (_certificateProvider.SignedData == null)
        {
            action.Pin = null;
            RequestNewInput(action);
            return;
        }
        
        ErrorMessage errorMessage;
        try
        {
            // On success the signed data is cleared, the identity provider is saved, the PIN is
            // cached if caching is on, CleanUp disposes the PIN, and the handler finishes as
            // LoggingIn.
            await LoginAsync();
            _certificateProvider.SignedData = null;
            StoreSettings(action);
            CleanUp(action);
            Finish(LoginState.LoggingIn);
            return;
        }
        catch (OnBoardingOtpException e)
        {
            StoreSettings(action);
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            AppSettings.Setup.UpdateIdentityProvider(_provider);
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                CleanUp(action);
                Finish(LoginState.OnBoardingOtp);
                return;
            }
            catch (ErrorMessageException errorMessageException)
            {
                errorMessage = errorMessageException.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e)
        {
            // During auto-login an I/O error is put on the action and rethrown.
            // LoginLogic.TryAutoLoginAsync catches IOErrorMessageException and can then schedule a
            // retry.
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                throw;
            }

            errorMessage = e.ErrorMessage;
        }
        catch (ErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;
        }
        
        // This is the common failure tail. The PIN is disposed and cleared so the next attempt
        // starts without it, and the error is shown.
        _certificateProvider.SignedData = null;
        action.Pin?.Dispose();
        action.Pin = null;
        action.ErrorMessage = errorMessage;
        RequestNewInput(action);
    }

    /// <summary>
    /// Any exception while fetching provider details is logged and gives an empty list. Sorting and
    /// the default choice then go ahead without priorities.
    /// </summary>
    private List<CertificatePrioritiesContract> GetCertificatePriorities()
    {
        try
        {
            var provider = FetchProviderDetails();
            return provider?.CertificatePriorities ?? [];
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to download additional certificate provider details: '{e.Message}'");
        }

        return [];
    }
    
    /// <summary>
    /// A CryptographicException, a missing native library or an unsupported platform each return an
    /// empty list with error set. Other exceptions propagate.
    /// </summary>
    private List<SecureCertificate> GetCertificates(out ErrorMessage error)
    {
        error = null;
        var secureCertificates = new List<SecureCertificate>();
        try
        {
            secureCertificates = _secureStorage.FetchAuthenticationCertificates().SortCertificates(_certificatePriorities);
        }
        catch (CryptographicException e)
        {
            Log.Error("Failed to get the list of certificates. " + e.Message);
            Log.Debug(e.ToString());
            error = new ErrorMessage(e.Message);
            return secureCertificates;
        }
        catch (DllNotFoundException)
        {
            error = new ErrorMessage(DisplayMessages.CertificateLibraryError);
            return secureCertificates;
        }
        catch (NotImplementedException)
        {
            error = new ErrorMessage(DisplayMessages.CertificateNotSupported);
            return secureCertificates;
        }

        return secureCertificates;
    }

    /// <summary>
    /// The PIN is stored only when caching is on and a PIN was entered.
    /// </summary>
    private void StoreSettings(CertificateLoginAction action)
    {
        AppSettings.Setup.UpdateIdentityProvider(_provider);
        if (action.UsePinCaching && action.Pin != null)
        {
            _certificateProvider.SecureCertificate.StoreCertificatePin(action.Pin);
        }
    }

    /// <summary>
    /// This only disposes the PIN; action.Pin keeps its reference.
    /// </summary>
    protected override void CleanUp(CertificateLoginAction action)
    {
        action.Pin?.Dispose();
    }

    private void CleanSettings()
    {
        _certificateProvider.SecureCertificate.RemoveCertificatePin();
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }
}
