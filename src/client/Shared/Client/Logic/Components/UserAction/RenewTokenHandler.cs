/*
 * Runs one token renewal at a time through a user prompt. ConsumeAsync stores the consumable's
 * Done callback, creates a provider handler and its renew action, and submits the action at once
 * when the handler auto-authenticates. ProcessAsync stores a new password or PIN on the provider
 * and invokes Done, or for SAML and OIDC starts an external renewal whose callback invokes Done.
 * TokenRenewalResult then shows success and resets all state, or shows the error and asks again.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

public class RenewTokenHandler(UserActionLifeCycleLogic logic) : UserActionLifeCycleHandler(logic)
{
    private ProviderHandler _providerHandler;
    private Action _done;
    private RenewUserAction _renewUserAction;

    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        // While a renewal is in progress, further renewal consumables are ignored until a
        // successful TokenRenewalResult clears _renewUserAction.
        if (action is not TokenRenewalConsumable tokenRenewal || _renewUserAction != null)
            return Task.CompletedTask;

        _done = tokenRenewal.Done;
        _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

        // If no handler is created, no action is requested and _renewUserAction stays null, so a
        // later consumable can start a renewal again.
        if (_providerHandler == null)
            return Task.CompletedTask;

        _renewUserAction = _providerHandler.CreateRenewAction();
        RequestAction(_renewUserAction, props);

        if (_providerHandler is IAutoAuth { AutoAuth: true })
        {
            _renewUserAction.Submit();
        }

        return Task.CompletedTask;
    }

    public override Task ProcessAsync(IUserAction action)
    {
        if (action is not RenewUserAction)
            return Task.CompletedTask;

        switch (action)
        {
            // The new credentials keep the stored username and take only the password the user
            // entered.
            case RenewCredentialsAction renewCredentialAction when
                _providerHandler.Provider is CredentialProvider credentialProvider:
                credentialProvider.Credentials = new Credentials(credentialProvider.Credentials.Username,
                    renewCredentialAction.Password);
                break;
            case RenewCertificatePinAction renewCertificatePinAction when
                _providerHandler.Provider is CertificateProvider certificateProvider:
                certificateProvider.RenewalPin = renewCertificatePinAction.Pin.ToSecureString();
                break;
            // External renewals return early here; Done is invoked from the renewal callback
            // instead.
            case RenewSamlTokenAction or RenewOidcTokenAction:
                HandleExternal(action);
                return Task.CompletedTask;
        }

        // This is also reached when a credentials or PIN action's provider does not match the type
        // in its guard, so Done runs without anything being updated.
        _done.Invoke();

        return Task.CompletedTask;
    }

    void HandleExternal(IUserAction action)
    {
        _providerHandler.RenewToken(() =>
        {
            _providerHandler?.CleanUp();
            Logic.RequestNewInput(_renewUserAction, true);
            _done.Invoke();
        });

        // The prompt is requested again while the external renewal runs. The callback later cleans
        // up the handler and requests the renew action again with the flag set.
        Logic.RequestNewInput(action);
    }

    public void TokenRenewalResult(ErrorMessage errorMessage)
    {
        if (_renewUserAction == null)
            return;

        // A null error means success: feedback is shown, and the action, callback and handler are
        // all cleared so the next consumable can start a new renewal. On an error, the state is
        // kept and the same action is shown again.
        if (errorMessage == null)
        {
            ShowSuccessfulFeedback(_renewUserAction);
            _renewUserAction = null;
            _done = null;
            CleanUpProviderHandler();
        }
        else
        {
            _renewUserAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(_renewUserAction);
        }
    }

    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
