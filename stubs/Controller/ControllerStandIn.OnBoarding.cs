// Stand-in for the product's controller, written from the client's callers (OtpSeedContractExtension,
// ControllerApi.ValidateOnBoardingOtpAsync, OnboardingOtpLoginHandler, OnboardingOtpPushLoginHandler): the on-boarding
// kinds besides a TOTP secret. RadiusChallenge: a challenge with a new state at each initialization, answered with the
// provider's RadiusAnswer; any answer ends the state, so a wrong one (401) needs a new challenge. Push: POST
// /authentication/otp waits until the console says `approve <user>` or `deny <user>` (AnswerPush), or the timeout passes.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

public sealed partial class ControllerStandIn
{
    /// <summary>RADIUS state → (lower-case username, expiry) of the challenges not answered yet.</summary>
    private readonly ConcurrentDictionary<string, (string User, DateTimeOffset Expires)> _radiusChallenges = new();

    /// <summary>Lower-case username → the on-boarding push that waits for an answer.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pushes = new();

    /// <summary>Approves or denies the push that waits for the user; false when none waits.</summary>
    public bool AnswerPush(string username, bool approve) =>
        _pushes.TryRemove(username.ToLowerInvariant(), out var push) && push.TrySetResult(approve);

    private JsonObject CreateRadiusChallenge(IdentityProviderConfig provider, UserConfig user)
    {
        var state = RandomToken(16);
        _radiusChallenges[state] = (user.Username.ToLowerInvariant(), DateTimeOffset.UtcNow.AddSeconds(provider.OnBoardingTimeoutSeconds));
        return new JsonObject
        {
            ["type"] = "RadiusChallenge",
            ["responseMessage"] = $"RADIUS challenge for {user.Username}: enter the code sent to you.",
            ["state"] = state,
            ["timeout"] = provider.OnBoardingTimeoutSeconds,
            ["inputType"] = provider.RadiusAnswer.All(char.IsAsciiDigit) ? "Numeric" : "Masked"
        };
    }

    private void CheckRadiusAnswer(IdentityProviderConfig provider, UserConfig user, string? state, string? answer)
    {
        if (state == null || !_radiusChallenges.TryRemove(state, out var challenge) ||
            challenge.User != user.Username.ToLowerInvariant() || challenge.Expires < DateTimeOffset.UtcNow)
        {
            throw Fail(401, "radius-state-invalid", "Unknown or expired RADIUS challenge.");
        }

        if (answer?.Trim() != provider.RadiusAnswer)
        {
            throw Fail(401, "invalid-otp", "Wrong answer to the RADIUS challenge.");
        }
    }

    private async Task WaitForPushAsync(IdentityProviderConfig provider, UserConfig user, CancellationToken aborted)
    {
        var key = user.Username.ToLowerInvariant();
        var push = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pushes.AddOrUpdate(key, push, (_, older) =>
        {
            older.TrySetResult(false);
            return push;
        });
        _log?.Invoke($"push for '{user.Username}': type `approve {user.Username}` or `deny {user.Username}` " +
                     $"(within {provider.OnBoardingTimeoutSeconds} s)");
        try
        {
            if (!await push.Task.WaitAsync(TimeSpan.FromSeconds(provider.OnBoardingTimeoutSeconds), aborted))
            {
                throw Fail(401, "push-denied", "The push was denied.");
            }
        }
        catch (TimeoutException)
        {
            throw Fail(401, "push-timeout", "The push was not answered in time.");
        }
        finally
        {
            _pushes.TryRemove(new KeyValuePair<string, TaskCompletionSource<bool>>(key, push));
        }
    }
}
