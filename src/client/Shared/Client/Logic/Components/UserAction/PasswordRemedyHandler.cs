/*
 * Turns a password remedy into a provider-specific enter-password prompt and then checks what the
 * user supplies. ConsumeAsync builds the prompt through a provider handler and requests it.
 * ProcessAsync later sends the answered action, by its concrete type, to a credentials,
 * certificate, certificate-PIN or external-token path. Each path builds an EnterPasswordInfo and
 * passes it to ValidateEnterPassword, which either shows success or sets an error and asks for new
 * input. The _providerHandler field is held only across an external token renewal and is released
 * through CleanUpProviderHandler, which the prompt's cancel event also triggers.
 */
using System.Security.Cryptography;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordRemedyHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    /// <summary>
    /// Provider handler held while an external token renewal is pending. Only the external path
    /// sets it, and CleanUpProviderHandler clears it; the handler created in ConsumeAsync is local
    /// and is not stored here.
    /// </summary>
    private ProviderHandler _providerHandler;

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyEnterPassword remedyEnterPassword)
        {
            var providerHandler = Logic.CreateProviderHandler(remedyEnterPassword.RemedyProperties.ProviderId);
            // When no handler exists for the remedy's provider id, no prompt is requested and the
            // remedy is dropped without an error.
            if (providerHandler == null) return Task.CompletedTask;
            var enterPassword = providerHandler.CreateEnterPasswordAction(remedyEnterPassword.ActionIdentifier,
                remedyEnterPassword.Message, remedyEnterPassword.RemedyProperties, remedyEnterPassword.GroupId);
            RequestAction(enterPassword, props);
            // Cancelling the prompt releases any provider handler left from an earlier external
            // renewal attempt.
            enterPassword.OnCancel += CleanUpProviderHandler;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Calls CleanUp on the held handler, if there is one, and clears the field, so a repeated call
    /// or a call with nothing held does nothing.
    /// </summary>
    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    void HandleEnterPasswordExternalResult(EnterPasswordExternalAction action)
    {
        // Any handler from a previous renewal is cleaned up before a fresh one is created, so at
        // most one is held at a time.
        CleanUpProviderHandler();
        _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);

        try
        {
            // RenewToken receives Done as its callback, and Done reports the outcome. The prompt
            // is requested again below whether or not renewal started.
            _providerHandler?.RenewToken(Done);
        }
        catch (ErrorMessageException e)
        {
            // An ErrorMessageException raised while starting renewal is logged and its error is
            // shown on the prompt, and execution falls through to request new input.
            Log.Warn($"SAML token renewal failed '{e.Message}'");
            action.ErrorMessage = e.ErrorMessage;
        }

        Logic.RequestNewInput(action);
        return;

        void Done()
        {
            // The callback reads the token from whichever provider type the held handler wraps,
            // SAML or OIDC.
            var oidcProvider = _providerHandler?.Provider as OidcProvider;
            var samlProvider = _providerHandler?.Provider as SamlProvider;

            // A SAML provider with no token, or an OIDC provider reporting no tokens, counts as a
            // failed renewal: the handler is released and the prompt returns with a generic
            // internal error. A provider of neither type passes this check.
            if ((samlProvider != null && samlProvider.Token == null)
                || oidcProvider?.HasTokens == false)
            {
                CleanUpProviderHandler();
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                Logic.RequestNewInput(action);
                return;
            }

            EnterPasswordInfo enterPasswordInfo = null;

            if (samlProvider != null)
                enterPasswordInfo = EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token);
            else if (oidcProvider != null)
                enterPasswordInfo = EnterPasswordInfo.Oidc(action.RemedyProperties, oidcProvider.IdToken);

            // The handler is released only after its token has been copied into enterPasswordInfo.
            CleanUpProviderHandler();

            // This is reached when the provider is neither SAML nor OIDC or the handler was
            // already null: nothing is validated and no further input is requested.
            if (enterPasswordInfo == null)
                return;

            Logic.RequestNewInput(action, true);
            ValidateEnterPassword(action, enterPasswordInfo);
        }
    }

    void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
    {
        // The typed password goes straight into the info object, with no emptiness check here;
        // Logic decides whether it is valid.
        var enterPasswordInfo =
            EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
        ValidateEnterPassword(credentialsAction, enterPasswordInfo);
    }

    void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificationAction)
    {
        try
        {
            // The signing function runs inside the try, so a failure while producing signed data
            // is caught. A cached-PIN failure gets the fixed invalid-PIN message, other
            // cryptographic errors show their own text, and the prompt is requested again.
            var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction());
            ValidateEnterPassword(certificationAction, enterPasswordInfo);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            Logic.RequestNewInput(certificationAction);
        }
        catch (CryptographicException cryptographicException)
        {
            certificationAction.ErrorMessage = new ErrorMessage(cryptographicException.Message);
            Logic.RequestNewInput(certificationAction);
        }
    }

    void HandleEnterPasswordCertificatePinResult(EnterPasswordCertificatePinAction certificationAction)
    {
        try
        {
            // Same as the certificate path, except that the signing function receives the PIN the
            // user entered.
            var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction(certificationAction.Pin));
            ValidateEnterPassword(certificationAction, enterPasswordInfo);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info($"Failed to authenticate using PIN with reason '{e.Message}'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            Logic.RequestNewInput(certificationAction);
        }
        catch (CryptographicException cryptographicException)
        {
            certificationAction.ErrorMessage = new ErrorMessage(cryptographicException.Message);
            Logic.RequestNewInput(certificationAction);
        }
    }

    void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
    {
        // Logic performs the actual check and supplies the error message when it fails, and that
        // message is put on the action before it is shown again.
        if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
        {
            ShowSuccessfulFeedback(enterPasswordAction);
        }
        else
        {
            enterPasswordAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(enterPasswordAction);
        }
    }

    public override Task ProcessAsync(IUserAction action)
    {
        // The checks are separate ifs, not else-ifs, so an action that is an instance of more than
        // one of these types runs each matching path. Other action types are ignored.
        if (action is EnterPasswordCredentialsAction credentialsAction)
            HandleEnterPasswordCredentialResult(credentialsAction);
        if (action is EnterPasswordExternalAction externalAction)
            HandleEnterPasswordExternalResult(externalAction);
        if (action is EnterPasswordCertificateAction certificateAction)
            HandleEnterPasswordCertificateResult(certificateAction);
        if (action is EnterPasswordCertificatePinAction certificatePinAction)
            HandleEnterPasswordCertificatePinResult(certificatePinAction);

        return Task.CompletedTask;
    }
}
