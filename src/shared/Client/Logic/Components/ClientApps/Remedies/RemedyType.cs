/*
 * A string-backed set of remedy kinds with value-based equality. Every static property returns a
 * new instance on each access, and == is not overloaded. Comparisons therefore have to go through
 * Equals or IsDisplayMessage.
 */
using ClientAppRemedy = Shared.Client.Logic.Components.ClientApps.Types.ClientAppRemedy;

namespace Shared.Client.Logic.Components.ClientApps.Remedies;

public class RemedyType
{
    private readonly string Value;

    private RemedyType(string value)
    {
        Value = value;
    }

    public static RemedyType DisplayMessage => new("DisplayMessage");

    public static RemedyType Otp => new("OtpAuthentication");

    public static RemedyType Password => new("PasswordAuthentication");

    public static RemedyType Reason => new("Reason");

    /// <summary>
    /// Private so callers cannot name it. It is returned for any unrecognised type string and
    /// equals none of the public kinds.
    /// </summary>
    private static RemedyType Unknown => new("Unknown");

    public bool IsDisplayMessage()
    {
        return Value == DisplayMessage.Value;
    }

    public static RemedyType GetRemedyType(ClientAppRemedy appRemedy)
    {
        return GetRemedyType(appRemedy.Type);
    }

    public static RemedyType GetRemedyType(string type)
    {
        // Matching is exact and case-sensitive. Note that the Password and Otp kinds are spelled
        // differently from the strings they parse.
        return type switch
        {
            "DisplayMessage" => DisplayMessage,
            "OtpAuthentication" => Otp,
            "Reason" => Reason,
            "PasswordAuthentication" => Password,
            _ => Unknown
        };
    }

    public override bool Equals(object? obj)
    {
        return obj is RemedyType type && type.Value == Value;
    }

    public override int GetHashCode()
    {
        // Hashes the same string that Equals compares, so equal kinds also give equal hashes.
        return Value != null ? Value.GetHashCode() : 0;
    }
}
