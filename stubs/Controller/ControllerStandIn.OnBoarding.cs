// Stand-in for the product's controller, written from the client's callers (OtpSeedContractExtension,
// ControllerApi.ValidateOnBoardingOtpAsync, OnboardingOtpLoginHandler, OnboardingOtpPushLoginHandler): the on-boarding
// kinds besides a TOTP secret. RadiusChallenge: a challenge with a new state at each initialization, answered with the
// provider's RadiusAnswer; any answer ends the state, so a wrong one (401) needs a new challenge. Push: POST
// /authentication/otp waits until the console says `approve <user>` or `deny <user>` (AnswerPush), or the timeout passes.
// Fido2 (also the OTP remedy of such a provider): the seed's "challenge" is the JSON {rpId, challenge, credentialId} that
// the client hands to the security key; the OTP is the key's answer {credentialId, publicKey (registration), signature},
// an ECDSA P-256 SHA-256 signature over the challenge. Registration keeps the user's public key; a wrong signature → 401.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Controller;

public sealed partial class ControllerStandIn
{
    /// <summary>RADIUS state → (lower-case username, expiry) of the challenges not answered yet.</summary>
    private readonly ConcurrentDictionary<string, (string User, DateTimeOffset Expires)> _radiusChallenges = new();

    /// <summary>Lower-case username → the on-boarding push that waits for an answer.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pushes = new();

    /// <summary>Lower-case username → the FIDO2 challenge not answered yet.</summary>
    private readonly ConcurrentDictionary<string, string> _fido2Challenges = new();

    /// <summary>Lower-case username → the credential id and public key (DER SubjectPublicKeyInfo) of the registered key.</summary>
    private readonly ConcurrentDictionary<string, (string CredentialId, byte[] PublicKey)> _fido2Keys = new();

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

    private JsonObject CreateFido2Challenge(HttpContext context, UserConfig user)
    {
        var name = user.Username.ToLowerInvariant();
        var challenge = _fido2Challenges[name] = RandomToken(32);
        var registered = _fido2Keys.TryGetValue(name, out var key);
        return new JsonObject
        {
            ["type"] = "Fido2",
            ["isRegistrationFlow"] = !registered,
            ["challenge"] = new JsonObject
            {
                ["rpId"] = context.Request.Host.Host, ["challenge"] = challenge, ["credentialId"] = registered ? key.CredentialId : null
            }.ToJsonString()
        };
    }

    private void CheckFido2(UserConfig user, string? answer)
    {
        var name = user.Username.ToLowerInvariant();
        if (!_fido2Challenges.TryRemove(name, out var challenge))
        {
            throw Fail(401, "fido2-challenge-invalid", "No FIDO2 challenge for this user; initialize the OTP first.");
        }

        try
        {
            var result = JsonNode.Parse(answer ?? "");
            var credentialId = Str(result, "credentialId") ?? "";
            (string CredentialId, byte[] PublicKey) key = _fido2Keys.TryGetValue(name, out var registered)
                ? registered
                : (credentialId, Convert.FromBase64String(Str(result, "publicKey") ?? ""));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.PublicKey, out _);
            if (credentialId.Length == 0 || credentialId != key.CredentialId || !ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge),
                    Convert.FromBase64String(Str(result, "signature") ?? ""), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw Fail(401, "invalid-otp", "The security key's signature is not valid.");
            }

            _fido2Keys.TryAdd(name, key);
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException)
        {
            throw Fail(401, "invalid-otp", $"The security key's answer is not valid: {e.Message}");
        }
    }
}
