/*
 * Coordinates user actions between the action center, the remedy action handler and a fixed,
 * ordered list of lifecycle handlers. Consumables come from callers or from a message of the day
 * on token updates, and each one goes to every handler in list order. Actions that are submitted
 * get queued and are later dequeued one at a time by ProcessAsync, then passed to every handler
 * again. The action center object also serves as the lock for the single end listener, which is
 * told once when a flow ends. Validation and OTP seed calls go to the remedy action handler with
 * the current identity provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        private readonly IActionCenter _actionCenter;
        private readonly IdentityProvider _identityProvider;
        private readonly IRemedyActionHandler _remedyActionHandler;
        private readonly Queue<IUserAction> _actionProcessingQueue;
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        private readonly ITokenProvider _tokenProvider;
        private readonly ControllerUrl _loginDataControllerUrl;
        /// <summary>
        /// Set after a consume completes, and cleared either silently by TryRemoveExisting or with
        /// a notification by FinishUserActionListener; every access is under lock(_actionCenter).
        /// </summary>
        private IUserActionEndListener _userActionEndListener;
        public Fido2Handler Fido2Handler { get; }

        /// <summary>
        /// Held around each single handler call in ConsumeAsync rather than around a whole
        /// consumable. Two concurrent consumes can therefore alternate between handlers, but no two
        /// handler ConsumeAsync calls overlap.
        /// </summary>
        private readonly SemaphoreSlim _consumeLock = new SemaphoreSlim(1, 1);

        public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenter actionCenter,
            IRemedyActionHandler remedyActionHandler, IDeviceClaimsHandler deviceClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory, Fido2Handler fido2Handler, ITokenProvider tokenProvider,
            ISettingsManager settingsManager, ControllerUrl loginDataControllerUrl)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenter = actionCenter;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            Fido2Handler = fido2Handler;
            _tokenProvider = tokenProvider;
            _loginDataControllerUrl = loginDataControllerUrl;
            _tokenProvider.OnEntitlementTokensUpdated += OnEntitlementTokenUpdatedAsync;

            // Each handler gets this instance and calls back into it; their position in _handlers
            // decides the order in which they see each consumable and each processed action.
            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, deviceClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var mfaRenewalHandler = new MfaRenewalHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var motdHandler = new MOTDHandler(this, settingsManager);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);
            var profileConfigurationUpdateHandler = new ProfileConfigurationUpdateHandler(this);

            // The order these handlers are consumed is critical
            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                mfaRenewalHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                motdHandler,
                unsupportedShortcutHandler,
                profileConfigurationUpdateHandler
            };
        }

        private async Task OnEntitlementTokenUpdatedAsync(AuthorizationData authorizationData)
        {
            // Only a non-empty message of the day is consumed, tagged with the host of the login
            // controller URL.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                await ConsumeAsync(new MotdConsumable(_loginDataControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
            }
        }

        public async Task CreateUserInteractionAsync(IConsumable userActionConsumable,
            IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            // The consumable goes to the handlers before the listener is replaced. C# lock is
            // re-entrant on one thread, so the nested lock in TryRemoveExisting does not block.
            // The previous listener is dropped without a UserActionFinished call.
            await ConsumeAsync(userActionConsumable, props);
            lock (_actionCenter)
            {
                //this guarantees the old listener does any cleanup before we set the new one
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }
        
        public async Task CreateMultipleUserInteractionsAsync(IEnumerable<IConsumable> userActionConsumables,
            IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            // props must not be null here, and the caller's object is changed: ShowFullscreen
            // stays false after the first consumable, so with three consumables only the first is
            // requested fullscreen. An empty sequence consumes nothing but still replaces the
            // listener.
            foreach (var userActionConsumable in userActionConsumables)
            {
                await ConsumeAsync(userActionConsumable, props);
                
                //the showfullscreen value should only apply to the first action request
                if (props.ShowFullscreen)
                {
                    props.ShowFullscreen = false;
                }
            }
            
            lock (_actionCenter)
            {
                //this guarantees the old listener does any cleanup before we set the new one
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        public void TryRemoveExisting()
        {
            //can be called from the cancel button flow, or if the UserActionLifeCycleLogic needs to be removed (i.e. logout or app close)
            lock (_actionCenter)
            {
                _userActionEndListener = null;
            }
        }

        public void FinishUserActionListener()
        {
            // Notifying and clearing inside one lock means each listener gets UserActionFinished
            // at most once; later calls do nothing until a new listener is set.
            lock (_actionCenter)
            {
                _userActionEndListener?.UserActionFinished();
                _userActionEndListener = null;
            }
        }

        public async Task ConsumeAsync(List<IConsumable> consumables, ConsumableProperties props = null)
        {
            // Iterating a copy keeps the loop valid if the list changes during the awaits; the
            // final Clear then also drops any items added in the meantime, unconsumed.
            var snapshot = consumables.ToArray();
            foreach (var consumable in snapshot)
            {
                await ConsumeAsync(consumable, props);
            }

            consumables.Clear();
        }

        public async Task ConsumeAsync(IConsumable action)
        {
            await ConsumeAsync(action, null);
        }

        public async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            foreach (var handler in _handlers)
            {
                // SemaphoreSlim is not re-entrant, so a handler that called ConsumeAsync from
                // inside its own ConsumeAsync would wait forever.
                await _consumeLock.WaitAsync();
                try
                {
                    await handler.ConsumeAsync(action, props);
                }
                finally
                {
                    _consumeLock.Release();
                }
            }
        }

        public async Task ProcessAsync()
        {
            // Handles one queued action per call; an empty queue returns without doing anything.
            if (_actionProcessingQueue.Count <= 0)
            {
                return;
            }

            var action = _actionProcessingQueue.Dequeue();
            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");
            // The old error is cleared and the action sent to the action center again before any
            // handler processes it.
            RemoveError(action);

            Log.Debug($"Processing '{action.PrintClassName()}'");
            foreach (var handler in _handlers)
            {
                await handler.ProcessAsync(action);
            }
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessage();
            _actionCenter.RequestNewInput(action);
        }

        public bool GetActionWithLock(string id, out IUserAction existingUserAction)
        {
            lock (_actionCenter)
            {
                existingUserAction = _actionCenter.GetUserActionFromId(id);
                // Returns true with the action when the action center finds the id, and false with
                // null otherwise.
                return existingUserAction != null;
            }
        }

        public void EnqueueAction(IUserAction action)
        {
            // Fed by the OnStateUpdated subscription in UserActionLifeCycleHandler.RequestAction;
            // nothing here drains the queue, so ProcessAsync has to be called for that.
            _actionProcessingQueue.Enqueue(action);
        }

        public void RequestNewInput(IAction action, bool processing = false)
        {
            // For user actions Processing is always overwritten, and it defaults to false, so
            // callers that must keep the flag pass action.Processing, as UpdateConsumableProps
            // does.
            if (action is IUserAction userAction)
            {
                userAction.Processing = processing;
            }

            _actionCenter.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenter.RemoveRequest(action);
        }

        public void RemoveRequests(Type type)
        {
            var actions = _actionCenter.GetPendingConsumerActions();
            // Matches the exact runtime type, so actions of derived types are left in place.
            foreach (var action in actions.Where(action => action.GetType() == type))
            {
                _actionCenter.RemoveRequest(action);
            }
        }

        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
        {
            return _providerHandlerFactory.CreateProviderHandler(provider, isRemedy);
        }
        
        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            // Have to fetch it from the server
            IdentityProvider providerToUse = null;
            // Guid.Empty selects the logic's own identity provider. Otherwise the provider is
            // fetched by id, and if its name and type equal the current provider's, the existing
            // instance is used instead. A failed fetch logs an error and returns null, so callers
            // must check the result.
            if (providerId != Guid.Empty) {
                var providerInfo = _remedyActionHandler.FetchIdentityProviderById(providerId);
                if (providerInfo != null) {
                    providerToUse = IdentityProvider.CreateDefaultProviderFromContract(providerInfo);
                    if (providerToUse.Name == _identityProvider.Name && providerToUse.Type == _identityProvider.Type) {
                        providerToUse = _identityProvider;
                    }
                }
            } else {
                providerToUse = _identityProvider;
            }

            if (providerToUse == null) {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                return null;
            }

            // Handlers created through this overload always have isRemedy set to true.
            return CreateProviderHandler(providerToUse, true);
        }

        public async Task ValidateOtpAsync(OtpRequestInformation otpInfo, Func<bool> isCanceled)
        {
            // Always validates against the logic's own identity provider, and isCanceled is passed
            // through unchanged.
            await _remedyActionHandler.ValidateOtpAsync(_identityProvider, otpInfo, isCanceled);
        }

        public void ResetConnection()
        {
            _remedyActionHandler.ResetConnection();
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }

        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        public bool InitializeOnBoardingOtpSeed(out IOtpSeed otpSeed)
        {
            // Only ErrorMessageException is turned into false with a null seed and a warning; any
            // other exception reaches the caller.
            try
            {
                otpSeed = _remedyActionHandler.InitializeOnBoardingOtpSeed(_identityProvider);
                return true;
            }
            catch (ErrorMessageException e)
            {
                otpSeed = null;
                Log.Warn($"Failed to initialize MFA. Reason: {e.ErrorMessage.Message}");
                return false;
            }
        }

        public async Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IOtpSeed seed, string otp,
            Func<bool> isCanceled)
        {
            // ConfigureAwait(false) lets the continuation run without the captured synchronization
            // context.
            return await _remedyActionHandler.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled)
                .ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Only the token renewal and password handlers are cleaned up; unsubscribing stops
            // further message of the day consumption from token updates.
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
            _tokenProvider.OnEntitlementTokensUpdated -= OnEntitlementTokenUpdatedAsync;
        }
    }
}
