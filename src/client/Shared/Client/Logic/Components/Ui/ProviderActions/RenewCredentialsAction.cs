/*
 * Renewal prompt that collects a password into Password under a fixed id; it has no ToString
 * override.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCredentialsAction : RenewUserAction
{
    private const string FixedId = "renew-credentials";

    public RenewCredentialsAction(string name)
        : base(FixedId, name)
    {
    }

    public string Password { get; set; }

    public override string Type => "renewCredentials";
}
