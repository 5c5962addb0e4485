/*
 * User action warning that a password will expire; it has a fixed id and no source, and keeps the
 * expiry timestamp as text.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class PasswordExpirationAction : UserAction
{
    private const string FixedId = "password-expiration";

    public PasswordExpirationAction(string message, string expirationTimestamp)
        : base(FixedId, message, null)
    {
        ExpirationTimestamp = expirationTimestamp;
    }

    public string ExpirationTimestamp { get; }

    public override string ToString()
    {
        return "Message: " + Message + ", ExpirationTimestamp: " + ExpirationTimestamp;
    }

    public override string Type => "passwordExpiration";
}
