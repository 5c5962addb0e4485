using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// The profile settings carried by a profile link.
/// </summary>
public class ProfileUrlConfig
{
    public string? ProfileName { get; init; }

    public string IdentityProviderName { get; init; } = UrlFormatter.DefaultIdentityProviderName;

    public string? CaFingerprint { get; init; }

    public string? NextCaFingerprint { get; init; }

    public SpaConfig? Spa { get; init; }
}
