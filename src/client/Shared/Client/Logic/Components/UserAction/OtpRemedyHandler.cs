/*
 * Drives the three ways an OTP remedy can be answered: a typed code, a push approval and a FIDO2
 * authenticator. Incoming RemedyOtp messages become OtpAction objects, and their seed decides
 * which flow is wired onto the action's events. The push and FIDO2 flows run in the background.
 * Push re-enqueues the action when it finishes, and ProcessAsync then picks up the result. FIDO2
 * reacts to Fido2Handler state changes instead. Every outcome is reported by setting error or
 * success fields on the action and asking the logic for new input.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class OtpRemedyHandler : UserActionLifeCycleHandler {
    
    private Fido2Handler Fido2Handler => Logic.Fido2Handler;

    /// <summary>
    /// Wires a FIDO2 remedy onto the action's events. ResetEvents runs first so that handlers from
    /// an earlier wiring do not fire twice. The state-change subscription lives only between
    /// activate and deactivate or cancel, so an inactive action ignores authenticator events.
    /// </summary>
    internal void StartFido2OtpTask(OtpAction action, FIDO2Otp fido2Request) {
        // The event handler is synchronous, so it blocks until the async handling, including any
        // login, has finished.
        void OnFido2StateChange() => HandleFido2StateChangeAsync(action).GetAwaiter().GetResult();

        action.Processing = false;
        action.ResetEvents();
        action.OnUserInput += () => {
                Log.Info("Got FIDO2 remedy user input.");
                action.Processing = false;
                Fido2Handler.Pin = action.Fido2Pin;
            }
        ;
        action.OnActivate += () => {
                Log.Info("Activating FIDO2 remedy.");
                Fido2Handler.OnStateChange += OnFido2StateChange;
                Fido2Handler.Initiate(fido2Request);
            }
        ;
        action.OnDeactivate += () => {
                Log.Info("Deactivating FIDO2 remedy.");
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChange -= OnFido2StateChange;
            }
        ;
        action.OnCancel += () => {
                Log.Info("Cancelling FIDO2 remedy.");
                Fido2Handler.Cancel();
                Fido2Handler.OnStateChange -= OnFido2StateChange;
                Logic.RemoveRequest(action);
            }
        ;
    }

    /// <summary>
    /// PinRequired is cleared on every state change and set again only for PinRequired, so a stale
    /// PIN prompt disappears once the authenticator moves on. Every status ends with
    /// RequestNewInput so the UI reflects the new fields.
    /// </summary>
    private async Task HandleFido2StateChangeAsync(OtpAction action) {
        action.Fido2PinRequired = false;
        switch (Fido2Handler.Status) {
            case Fido2Status.PinRequired:
                action.Fido2PinRequired = true;
                action.ErrorMessage = null;
                break;
            case Fido2Status.WaitingForAuthenticator:
            // Waiting and failure both show the handler's current error text, and NotSupported
            // comes from the same tuple.
            case Fido2Status.Error: {
                    var (message, isNotSupportedErr) = Fido2Handler.Error;
                    action.NotSupported = isNotSupportedErr;
                    action.ErrorMessage = new ErrorMessage(message);
                    break;
                }
            case Fido2Status.Success:
                await LoginWithOtpAsync(action);
                break;
            default:
                break;
        }

        RequestNewInput(action);
    }

    /// <summary>
    /// The authenticator's result is sent as the OTP code with useFido set. The handler's
    /// IsCanceled check lets a cancel stop validation. Cleanup runs in finally whether validation
    /// succeeds or fails.
    /// </summary>
    private async Task LoginWithOtpAsync(OtpAction action) {
        try {
            var otpInfo = new OtpRequestInformation(remedyProperties: action.RemedyProperties, otpCode: Fido2Handler.Result, radiusState: null, timeout: action.Timeout, usePush: false, useFido: true, sendPassword: action.SendPassword);
            await ValidateOtpAsync(otpInfo, action, Fido2Handler.IsCanceled);
            ShowSuccessfulFeedback(action);
        }
        catch (ErrorMessageException ex) {
            action.ErrorMessage = new ErrorMessage(ex.Message);
            RequestNewInput(action);
        }
        finally {
            Fido2Handler.Cleanup();
        }
    }

    /// <summary>
    /// Wires the push flow. The validation runs on the thread pool and reports back by enqueueing
    /// the action, which later reaches HandlePushResult through ProcessAsync.
    /// </summary>
    internal void StartOtpTask(OtpAction action) {
        action.ResetEvents();
        action.OnActivate += () => {
                var currentPushTask = action.PushTask;
                // A push that is neither cancelled nor finished is still in flight, so activating
                // again must not start a second one.
                if (currentPushTask is {
                        Canceled: false,
                        HasResult: false,
                    }) {
                    // Bail out, because we are already doing stuff.
                    return;
                }

                // Keep references to the pushtask even if action.PushTask
                // changes.
                var pushTask = new PushOtpTask();
                // Any exception stays inside the task and is rethrown later by Wait in
                // HandlePushResult.
                pushTask.Task = Task.Run(async () => {
                        try {
                            await ValidateOtpAsync(new OtpRequestInformation(action.RemedyProperties, "push", null, action.Timeout, usePush: true, useFido: false, sendPassword: action.SendPassword), action, () => pushTask.Canceled);
                        }
                        finally {
                            // A cancelled push is dropped silently. Otherwise the task is marked
                            // done even on failure, so HandlePushResult sees it and surfaces the
                            // error.
                            if (!pushTask.Canceled) {
                                pushTask.HasResult = true;
                                Logic.EnqueueAction(action);
                            }
                        }
                    }
                );
                action.PushTask = pushTask;
            }
        ;
        action.OnDeactivate += () => {
                // A non-dismissable action keeps its push running while deactivated.
                if (!action.Dismissable) {
                    return;
                }

                if (action.PushTask != null) {
                    action.PushTask.Canceled = true;
                }

                action.PushTask = null;
                ResetConnection();
            }
        ;
        // Retry is ignored while a push exists. Otherwise StartOtpTask resets and rewires the
        // events, and Processing is shown until the next activation starts a new push.
        action.OnUserInput += () => {
                if (action.PushTask != null) {
                    Log.Info("Received retry while push is still running?");
                    return;
                }

                StartOtpTask(action);
                action.Processing = true;
                RequestNewInput(action);
            }
        ;
        // Without a running push, cancel removes the request. With one, it only stops the push and
        // returns the action to an idle, retryable state.
        action.OnCancel += () => {
                if (action.PushTask == null) {
                    Logic.RemoveRequest(action);
                    return;
                }

                action.PushTask.Canceled = true;
                action.Processing = false;
                RequestNewInput(action);
                action.PushTask = null;
            }
        ;
    }

    /// <summary>
    /// Acts only on a push that finished and was not cancelled. Wait rethrows the task's exception
    /// wrapped in an AggregateException. ErrorMessageException is shown to the user, and any other
    /// inner exception makes Handle throw again. PushTask is cleared in every case, so the next
    /// activation starts fresh.
    /// </summary>
    private void HandlePushResult(OtpAction action) {
        if (action.PushTask is {
                Canceled: false,
                HasResult: true,
            }) {
            try {
                action.PushTask.Task.Wait();
                ShowSuccessfulFeedback(action);
            }
            catch (AggregateException e) {
                e.Handle(ex => {
                    if (ex is ErrorMessageException err) {
                        action.ErrorMessage = err.ErrorMessage;
                        action.ExtraErrorMessage = err.ExtraErrorMessage;
                        action.Processing = false;
                        RequestNewInput(action);

                        return true;
                    }

                    return false;
                });
            }
            finally {
                action.PushTask = null;
            }
        }
    }

    public OtpRemedyHandler(UserActionLifeCycleLogic logic) : base(logic) {
    }

    /// <summary>
    /// The cast expects an OtpAction. If no seed can be initialised for its provider, the action is
    /// removed as cancelled.
    /// </summary>
    protected override void InitiateAction(IUserAction action) {
        if (!InitializeOtpSeed(action as OtpAction)) {
            RemoveCancelledAction(action);
        }
    }

    /// <summary>
    /// Only RemedyOtp messages create an action, always with isRenewal false. Other consumables are
    /// ignored.
    /// </summary>
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props) {
        if (action is ControlChannel.Types.RemedyOtp authOtpRequest) {
            var otpAction = new OtpAction(
                    authOtpRequest.ActionIdentifier,
                    authOtpRequest.Message,
                    authOtpRequest.RemedyProperties,
                    authOtpRequest.GroupId,
                    isRenewal: false
                )
                ;
            RequestAction(otpAction, props);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The message is rebuilt from OriginalMessage each time, so calling this again for a RADIUS
    /// restart swaps in fresh seed text instead of an already-replaced one. FIDO2 is marked
    /// unsupported only when there is no Fido2Handler and the action has no group ids.
    /// </summary>
    protected bool InitializeOtpSeed(OtpAction action) {
        if (InitializeOtpSeed(action.RemedyProperties.ProviderId, out var otpSeed)) {
            action.Message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(action.OriginalMessage, otpSeed);
            action.Initializing = false;
            otpSeed.InitializeAction(action, this);
            if (action.IsFido2 && Logic.Fido2Handler.IsNull() && action.GroupIds.Count == 0) {
                action.NotSupported = true;
            }

            Logic.RequestNewInput(action);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Overridable seam around the logic's seed lookup.
    /// </summary>
    protected virtual bool InitializeOtpSeed(Guid providerId, out IOtpSeed? otpSeed) {
        return Logic.InitializeOtpSeed(providerId, out otpSeed);
    }

    /// <summary>
    /// Passes the action's Processing flag so the UI can show a busy state.
    /// </summary>
    internal void RequestNewInput(OtpAction action) {
        Logic.RequestNewInput(action, action.Processing);
    }

    /// <summary>
    /// Typed-code path: the OTP and the RADIUS state come from the action, and the cancel check
    /// always returns false.
    /// </summary>
    private async Task HandleOtpResultAsync(OtpAction action) {
        try {
            var otpInfo = new OtpRequestInformation(action.RemedyProperties, action.Otp, action.RadiusState, action.Timeout, usePush: false, useFido: false);
            await ValidateOtpAsync(otpInfo, action, () => false);
            ShowSuccessfulFeedback(action);
        }
        catch (ErrorMessageException e) {
            action.ErrorMessage = e.ErrorMessage;
            action.ExtraErrorMessage = e.ExtraErrorMessage;
            Logic.RequestNewInput(action);
        }
        catch (RadiusReinitializeException e) {
            action.ExtraErrorMessage = new ErrorMessage(e.ExtraMessage);
            if (InitializeOtpSeed(action)) {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
            }
            else {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }

            Logic.RequestNewInput(action);
        }
    }

    /// <summary>
    /// Overridable seam around the logic's validation. The isCanceled delegate is checked by the
    /// logic during validation.
    /// </summary>
    protected virtual async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled) {
        await Logic.ValidateOtpAsync(otpInfo, isCanceled);
    }

    private void ResetConnection() {
        Logic.ResetConnection();
    }

    public override async Task ProcessAsync(IUserAction action) {
        // `is` binds tighter than `==`, so a plain OtpRemedyHandler handles non-prioritized
        // actions and MfaRenewalHandler handles prioritized ones. For example, Prioritized = true
        // with a plain handler gives true == false, so nothing happens. FIDO2 actions are skipped
        // here because state-change events drive them.
        if (action.Prioritized == this is MfaRenewalHandler) {
            if (action is OtpAction otpAction) {
                if (otpAction.IsPush) {
                    HandlePushResult(otpAction);
                }
                else if (!otpAction.IsFido2) {
                    await HandleOtpResultAsync(otpAction);
                }
            }
        }
    }
}
