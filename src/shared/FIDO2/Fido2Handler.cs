/*
 * Drives one FIDO2 authentication or registration at a time through an IFido2Communication device
 * layer and reports its progress to the UI as a status. Initiate starts a background task that
 * runs Fido2LoopAsync. The loop calls the device repeatedly, turns each error code into the
 * volatile _error, _pinRequired and Pin fields, and raises OnStateChange after each change. A
 * caller supplies a PIN by setting Pin while the loop runs, and the loop adds it to the JSON
 * challenge. A cleanup continuation clears the task and the cancellation source under _lock, so
 * Cancel and a queued Initiate see a consistent state.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.FIDO2.Data;
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Resources;

namespace Shared.FIDO2
{
    public class Fido2Handler
    {
        private IFido2Communication _fido2Communication;
        /// <summary>
        /// The caller sets this after the loop reports PinRequired. Null means no PIN has been
        /// given yet, and the loop sets it back to null after a rejected PIN.
        /// </summary>
        public volatile string Pin;
        
        /// <summary>
        /// Holds the cleanup continuation, not the inner run task. It becomes null only after both
        /// the device work and the cleanup have finished, so a non-null value means a run is in
        /// progress.
        /// </summary>
        private Task _fido2Task;
        private volatile bool _pinRequired;
        private volatile string _error;
        private volatile string _result;
        private bool _unsupportedPlatform;
        private CancellationTokenSource _cancellationTokenSource;
        private readonly object _lock = new();

        public event Action OnStateChange;

        public Fido2Handler(IFido2Communication fido2Communication) => _fido2Communication = fido2Communication;

        public Fido2Status Status
        {
            // The checks are ordered: an error beats a result, and a result beats a PIN request.
            // An error set while the task still runs, such as after a wrong PIN, reads as Retry.
            // Only an error left after the task has ended reads as Error.
            get
            {
                if (!string.IsNullOrEmpty(_error))
                    return _fido2Task == null ? Fido2Status.Error : Fido2Status.Retry;

                if (!string.IsNullOrEmpty(_result))
                    return Fido2Status.Success;

                if (_pinRequired)
                    return Fido2Status.PinRequired;

                return _fido2Task == null ? Fido2Status.Initiate : Fido2Status.Retry;
            }
        }

        public string Result => _result;

        public (string, bool) Error
        {
            get => (_error, _unsupportedPlatform);
            // Only this setter raises OnStateChange. The loop writes _error directly and notifies
            // on its own.
            private set
            {
                _error = value.Item1;
                _unsupportedPlatform = value.Item2;
                OnStateChange?.Invoke();
            }
        }

        /// <summary>
        /// Returns false when no run has started or when cleanup has already cleared the source.
        /// </summary>
        public bool IsCanceled() => _cancellationTokenSource?.IsCancellationRequested ?? false;

        public bool IsActive()
        {
            var status = Status;
            if (status == Fido2Status.Retry || status == Fido2Status.PinRequired)
                return true;
            return false;
        }

        public void Cancel()
        {
            // The lock stops Cancel from using the source while the cleanup continuation disposes
            // and clears it.
            lock (_lock)
            {
                _cancellationTokenSource?.Cancel();
            }
        }

        public void Cleanup()
        {
            Cancel();
            // Subscribers are dropped before Reset, so the Error assignment inside Reset notifies
            // nobody.
            OnStateChange = null;
            Reset();
        }

        public void Reset()
        {
            // This step goes through the Error setter and so raises OnStateChange; the other
            // fields are cleared without notice.
            Error = (null, false);
            Pin = null;
            _pinRequired = false;
            _result = null;
        }

        public bool IsNull()
        {
            return _fido2Communication.IsNull();
        }

        public void Initiate(FIDO2Otp fido2Request)
        {
            // With no usable device layer the run never starts. Error.Item2 lets callers tell this
            // case apart, and Status reads Error because no task exists.
            if (_fido2Communication.IsNull())
            {
                _error = DisplayMessages.FIDO2UnsupportedPlatform;
                _unsupportedPlatform = true;
                OnStateChange?.Invoke();
                return;
            }

            Log.Info("Initiating FIDO2");

            // A run is still in flight. If it was cancelled, the new request is chained onto the
            // cleanup continuation, so it runs once _fido2Task is null again and passes this
            // check. Otherwise the call is ignored.
            if (_fido2Task != null)
            {
                if (IsCanceled())
                {
                    Log.Info("Previous FIDO2 task cancellation is ongoing. Queueing FIDO2 initialization.");
                    _fido2Task.ContinueWith(_ =>
                    {
                        Initiate(fido2Request);
                        OnStateChange?.Invoke();
                    }, TaskScheduler.Default);
                    return;
                }
                else
                {
                    // Should not happen
                    Log.Warn("Potential logic bug: Attempt to activate FIDO2 twice.");
                }
                return;
            }

            // Clears the outcome of the previous run before this run's source is created.
            Reset();
            _cancellationTokenSource = new CancellationTokenSource();

            // Task.Run gets CancellationToken.None so the body always starts and its handlers run;
            // cancellation reaches the loop through the loop's own token.
            lock (_lock) _fido2Task = Task.Run(async () =>
            {
                try
                {
                    // A cancellation thrown from an awaited delay is not caught below, so _result
                    // and _error stay null, and after cleanup Status reads Initiate rather than
                    // Error.
                    _result = await Fido2LoopAsync(fido2Request, _cancellationTokenSource.Token);
                }
                catch (ErrorMessageException e)
                {
                    _error = e.Message;
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Log.Error($"Error while using FIDO2 device: {e.Message}");
                    _error = DisplayMessages.InternalError;
                }
            }, CancellationToken.None).ContinueWith(_ =>
            {
                Log.Info($"FIDO2 finished {(_error == null ? "successfully" : $"with error: {Error}")}");
                // This continuation runs whether the body succeeded, failed or was cancelled. The
                // lock pairs with Cancel so the source is never cancelled after Dispose.
                lock (_lock)
                {
                    _fido2Task = null;
                    _pinRequired = false;
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
                // Raised outside the lock, once every field holds its final value.
                OnStateChange?.Invoke();
            }, TaskScheduler.Default);
        }

        private async Task<string> Fido2LoopAsync(FIDO2Otp fido2Request, CancellationToken cancellationToken)
        {
            string result = null;
            Fido2ErrorCode lastErrorCode = Fido2ErrorCode.NoError;

            while (!cancellationToken.IsCancellationRequested)
            {
                // While a PIN is awaited, the device is still polled with the plain challenge. An
                // OperationDenied reply drops the PIN request and records that code, so a later
                // identical reply counts as unchanged.
                if (_pinRequired && Pin == null)
                {
                    Fido2Result waitingResult = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, fido2Request.Challenge, cancellationToken);
                    if (waitingResult.ErrorCode.error_code == Fido2ErrorCode.FidoErrOperationDenied)
                    {
                        lastErrorCode = waitingResult.ErrorCode.error_code;
                        _pinRequired = false;
                        OnStateChange?.Invoke();
                    }

                    await Task.Delay(500, cancellationToken);
                    continue;
                }

                var challengeWithPin = fido2Request.Challenge;
                // The PIN is written as a "pin" property of the JSON challenge. If the challenge
                // parses to null, it is sent unchanged.
                if (Pin != null)
                {
                    var node = JsonNode.Parse(challengeWithPin);
                    if (node != null)
                    {
                        node["pin"] = Pin;
                        challengeWithPin = node.ToJsonString();
                    }
                }

                // Only a non-empty PIN clears the PIN prompt and any old error, and only after 500
                // ms. An empty string is still injected but leaves the state as it was. If the
                // token is cancelled, this await throws and ends the loop.
                if (!string.IsNullOrEmpty(Pin))
                {
                    var pinEnteredDelay = Task.Delay(500, cancellationToken);
                    await pinEnteredDelay.ContinueWith(_ =>
                    {
                        _pinRequired = false;
                        _error = null;
                        OnStateChange?.Invoke();
                    }, cancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
                }

                var fidoResult = await AuthenticateOrRegisterAsync(fido2Request.IsRegistrationFlow, challengeWithPin, cancellationToken);

                // A cancel during the device call ends the run as a user cancel, which Status
                // shows as Error once the task finishes.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Info("FIDO2 user cancelled.");
                    _error = DisplayMessages.FIDO2UserCancelled;
                    break;
                }

                result = fidoResult.Result;
                var error = fidoResult.ErrorCode;
                // Success needs both a non-empty result and NoError.
                if (!string.IsNullOrEmpty(result) && error.error_code == Fido2ErrorCode.NoError)
                    break;

                // A bad PIN clears Pin and asks again, with a different message when the
                // authenticator reports the PIN as blocked. lastErrorCode is not updated here, so
                // each repeated bad PIN is reported again.
                if (error.IsPinInvalid())
                {
                    Log.Info("FIDO2 invalid pin.");
                    Pin = null;
                    _pinRequired = true;
                    _error = error.error_code == Fido2ErrorCode.FidoErrPinAuthBlocked ? DisplayMessages.FIDO2PinBlocked : DisplayMessages.FIDO2InvalidPinError;
                }
                else if (lastErrorCode == error.error_code)
                {
                    // The same code as last time changes nothing on screen, so the loop waits 500
                    // ms and skips the notification.
                    Log.Debug($"FIDO2 error not updated.");
                    await Task.Delay(500, cancellationToken);
                    continue;
                }
                else
                {
                    lastErrorCode = error.error_code;
                    // Retryable codes and an invalid key keep the loop going. An invalid key
                    // leaves its message in _error, and because lastErrorCode now holds that code,
                    // identical replies after it are only polled.
                    if (error.ShouldRetry())
                    {
                        Log.Info($"Retrying FIDO2 on error {error.error_code}: {error.error_text}");
                        _error = null;
                    }
                    else if (error.IsInvalidKey())
                    {
                        Log.Info($"FIDO2 invalid key.");
                        _error = DisplayMessages.FIDO2IncorrectKeyError;
                    }
                    else if (error.IsPinRequired())
                    {
                        Log.Info("FIDO2 pin required.");
                        _pinRequired = true;
                        _error = null;
                    }
                    else if (error.error_code == Fido2ErrorCode.UserCancelled)
                    {
                        Log.Info("FIDO2 user cancelled.");
                        _error = DisplayMessages.FIDO2UserCancelled;
                        break;
                    }
                    else
                    {
                        // UserCancelled and any code not handled above end the loop with an error
                        // message set.
                        Log.Error($"Error while using FIDO2 device: {error.error_code} - {error.error_text}");
                        _error = DisplayMessages.InternalError;
                        break;
                    }
                }

                OnStateChange?.Invoke();
            }

            return result;
        }

        /// <summary>
        /// Picks RegisterAsync or AuthenticateAsync according to the request's flow; both get the
        /// same challenge string and token.
        /// </summary>
        private async Task<Fido2Result> AuthenticateOrRegisterAsync(bool isRegistration, string fidoChallenge, CancellationToken token)
        {
            Fido2Result result;
            if (isRegistration)
                result = await _fido2Communication.RegisterAsync(fidoChallenge, token);
            else
                result = await _fido2Communication.AuthenticateAsync(fidoChallenge, token);
            return result;
        }

        private void ClearError(Task task)
        {
            _pinRequired = false;
            _error = null;
            OnStateChange?.Invoke();
        }
    }
}
