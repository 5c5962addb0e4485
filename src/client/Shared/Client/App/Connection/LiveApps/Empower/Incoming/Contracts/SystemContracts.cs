using System.Text.Json.Serialization;
// ReSharper disable UnusedMember.Global Because it mostly contains a bunch of unused contracts
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Each Set* contract holds a single value. Bool fields read as false when the field is omitted,
/// and string fields stay null.
/// </summary>
public class SetAutoSamlContract
{
    /// <summary>
    /// Enable (true) or disable (false) automatic SAML logins.
    /// </summary>
    [JsonPropertyName("autoSaml")]
    public bool AutoSaml { get; set; }
}

public class SetAutoStartContract {
    /// <summary>
    /// Enable (true) or disable (false) auto start.
    /// </summary>
    [JsonPropertyName("autoStart")]
    public bool AutoStart { get; set; }

}

public class SetKeepCredentialsContract {
    /// <summary>
    /// Enable (true) or disable (false) keeping credentials after log out.
    /// </summary>
    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }

}

/// <summary>
/// The locale is a plain string. It is not parsed or checked in this type.
/// </summary>
public class SetLocaleContract {
    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

}

public class SetPinCachingContract {
    /// <summary>
    /// If the PIN code caching should be enabled (true) or disabled (false).
    /// </summary>
    [JsonPropertyName("pinCaching")]
    public bool PinCaching { get; set; }

}

public class SetProfileContract {
    /// <summary>
    /// What profile to use.
    /// </summary>
    [JsonPropertyName("profile")]
    public string? Profile { get; set; }

}

/// <summary>
/// Browser details nested inside SetSystemInformationContract. ScreenWidth, ScreenHeight and
/// IsJavaEnabled default to 0 or false when omitted. Strings and Plugins stay null.
/// </summary>
public class BrowserInformation
{
    #region [Properties]

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("engine")]
    public string? Engine { get; set; }

    [JsonPropertyName("deviceType")]
    public string? DeviceType { get; set; }

    [JsonPropertyName("cpuArch")]
    public string? CpuArch { get; set; }

    /// <summary>
    /// TimeZone of the client.
    /// </summary>
    [JsonPropertyName("timezone")]
    public string? TimeZone { get; set; }

    /// <summary>
    /// Installed plug-ins on the browser.  e.g.: "Flash, Java."
    /// </summary>
    [JsonPropertyName("plugins")]
    public string[]? Plugins { get; set; }

    /// <summary>
    /// Check if Java is enabled.
    /// </summary>
    [JsonPropertyName("isJavaEnabled")]
    public bool IsJavaEnabled { get; set; }

    /// <summary>
    /// Screen width.
    /// </summary>
    [JsonPropertyName("screenWidth")]
    public int ScreenWidth { get; set; }

    /// <summary>
    /// Screen height.
    /// </summary>
    [JsonPropertyName("screenHeight")]
    public int ScreenHeight { get; set; }

    #endregion [Properties]
}

/// <summary>
/// Unlike the other contracts, these properties have no JsonPropertyName. Their JSON names
/// therefore depend on the serializer options in use, so renaming a property changes the wire
/// format.
/// </summary>
public class SetSystemInformationContract
{
    #region [Properties]
    public string? Locale { get; set; }
    public string? Os { get; set; }
    public string? Version { get; set; }
    public string? DeviceId { get; set; }
    public BrowserInformation? Browser { get; set; }
    public string? Host { get; set; }
    #endregion [Properties]
}

/// <summary>
/// AutoLogin is false when the field is omitted.
/// </summary>
public class UrlContract {
    /// <summary>
    /// URL to navigate to.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// If the client attempts automatic login after navigating to the URL.
    /// </summary>
    [JsonPropertyName("autoLogin")]
    public bool AutoLogin { get; set; }
}
