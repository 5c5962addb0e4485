/*
 * Holds the client's per-run settings plus the Setup they were built with. Multi-user support is
 * probed once in the constructor through the SSL shim and stays fixed for the instance's lifetime,
 * while ToString exposes only AutoStart and ClientType.
 */
using System;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings
{
    public AppSettings(Setup setup)
    {
        var result = SslWrapper.shim_mum_enable();
        // Any result other than ShimMumResult.OK, including error codes, leaves IsMultiUser false.
        IsMultiUser = result == SslWrapper.ShimMumResult.OK;
        Setup = setup;
    }
    
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool KeepCredentials { get; set; }
    public bool PinCaching { get; set; }
    public ClientType ClientType { get; init; }
    public bool IsMultiUser { get; }
    public string? CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }
    public string? BrowserHost { get; set; }
    public Setup Setup { get; }
    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}
