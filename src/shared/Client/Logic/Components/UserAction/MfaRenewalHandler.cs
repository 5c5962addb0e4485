/*
 * Drives MFA renewal through an OTP prompt. ConsumeAsync first retries a cached OTP against the
 * stored seed, and otherwise stores the consumable's callbacks and requests a fullscreen,
 * prioritized OTP action. When the action starts, an on-boarding seed is initialized and kept, and
 * the entered OTP is validated against it. Success hands the response to the done callback and
 * clears the renewal state. Failures either ask for new credentials or trigger collective failover
 * before rethrowing a user-facing error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

public class MfaRenewalHandler : OtpRemedyHandler
{
  private IOtpSeed? _renewalOtpSeed;

  private Action<PostAuthenticationResponse>? _renewalDone;

  private Action? _needNewCredentials;

  private Action? _logoutOnInitializeFailed;

  private Action? _triggerCollectiveFailover;

  /// <summary>
  /// Recorded before each validation and cleared by CleanUp on success, so it survives only a
  /// canceled or failed attempt.
  /// </summary>
  private string? _cachedOtp;

  public MfaRenewalHandler(UserActionLifeCycleLogic logic)
    : base(logic)
  {
  }

  public override async Task ConsumeAsync(IConsumable action, ConsumableProperties props)
  {
    if (action is RenewalMfaConsumable renewalMfa)
    {
      // Stored before the cached retry because TryValidateCachedOtpAsync reports its result
      // through this callback.
      _renewalDone = renewalMfa.Done;
      // Push seeds are excluded from the cached retry; a retry needs both a cached OTP and a seed
      // from an earlier prompt.
      if (_cachedOtp != null && _renewalOtpSeed != null && _renewalOtpSeed is not PushOtp)
      {
        Log.Info("Reusing cached OTP.");
        if (await TryValidateCachedOtpAsync().ConfigureAwait(continueOnCapturedContext: false))
        {
          CleanUp();
          return;
        }
      }

      // These callbacks are only refreshed when the user is actually prompted.
      _needNewCredentials = renewalMfa.NeedNewCredentials;
      _logoutOnInitializeFailed = renewalMfa.LogoutOnInitializeFailed;
      _triggerCollectiveFailover = renewalMfa.TriggerCollectiveFailover;
      var otpAction = new OtpAction("mfa-renewal", renewalMfa.Message, new RemedyProperties(null, null, null), null, isRenewal: true)
      {
        ShowFullscreen = true,
        Prioritized = true
      };
      RequestAction(otpAction, props);
    }
  }

  protected override void InitiateAction(IUserAction action)
  {
    // If no seed can be initialized, the stored logout callback runs instead of showing the
    // prompt.
    if (!InitializeOtpSeed(action as OtpAction))
    {
      _logoutOnInitializeFailed.Invoke();
    }
  }

  /// <summary>
  /// Ignores providerId and always uses an on-boarding seed, keeping it for the later validation
  /// calls.
  /// </summary>
  protected override bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
  {
    var retval = Logic.InitializeOnBoardingOtpSeed(out otpSeed);
    _renewalOtpSeed = otpSeed;
    return retval;
  }

  private async Task<bool> TryValidateCachedOtpAsync()
  {
    try
    {
      // The cancel check always returns false, since no prompt is open to cancel.
      var authResponse = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, _cachedOtp, () => false).ConfigureAwait(continueOnCapturedContext: false);
      _renewalDone.Invoke(authResponse);
      return true;
    }
    catch (Exception ex)
    {
      Log.Info("Cached OTP was not accepted. Prompting the user again. Reason: " + ex.Message);
      return false;
    }
  }

  protected override async Task ValidateOtpAsync(OtpRequestInformation otpInfo, OtpAction otpAction, Func<bool> isCanceled)
  {
    try
    {
      _cachedOtp = otpInfo.Otp;
      var authResponse = await Logic.ValidateOnBoardingOtpAsync(_renewalOtpSeed, otpInfo.Otp, isCanceled).ConfigureAwait(continueOnCapturedContext: false);
      // A canceled attempt returns before CleanUp, so the seed and cached OTP stay for the next
      // renewal.
      if (isCanceled())
      {
        return;
      }

      _renewalDone?.Invoke(authResponse);
      CleanUp();
    }
    catch (OnBoardingLoginException)
    {
      if (!isCanceled())
      {
        _needNewCredentials?.Invoke();
        RemoveCancelledAction(otpAction);
      }
    }
    catch (IOException ex)
    {
      Log.Error("Connection to controller during on-boarding OTP authentication has failed. Reason: " + ex.Message);
      _triggerCollectiveFailover.Invoke();
      throw new ErrorMessageException(ex.Message);
    }
    catch (HttpException)
    {
      _triggerCollectiveFailover.Invoke();
      throw new ErrorMessageException(DisplayMessages.InternalError);
    }
    catch (ArgumentException ex)
    {
      _triggerCollectiveFailover.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + ex.Message + ")");
    }
    catch (FormatException ex)
    {
      Log.Error($"JSON parsing error. {ex}");
      _triggerCollectiveFailover.Invoke();
      throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
    }
  }

  private void CleanUp()
  {
    // The logout and failover callbacks are not cleared here; ConsumeAsync overwrites them on the
    // next prompt.
    _renewalOtpSeed = null;
    _renewalDone = null;
    _needNewCredentials = null;
    _cachedOtp = null;
  }
}
