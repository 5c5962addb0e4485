using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Keys of the on-boarding cookies in the secure storage: one per controller CA, user and device.
/// </summary>
public static class ControllerOnBoarding
{
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
    {
        return DistinguishedOnBoardingCookieKey(caCertificate, provider.Username, deviceInfo);
    }

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo)
    {
        if (string.IsNullOrEmpty(caCertificate) || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return GetOnBoardingPrefix(caCertificate) + username + ":" + deviceInfo.DeviceId;
    }

    /// <summary>
    /// The prefix of every on-boarding cookie key of a controller, derived from its CA certificate (base64 DER),
    /// so that the keys can be migrated when the controller moves to its next CA.
    /// </summary>
    public static string GetOnBoardingPrefix(string caCertificate)
    {
        return caCertificate.GetSha256ThumbprintLower() + ":";
    }
}
