/*
 * Renewal prompt that collects a PIN into Pin; like the other renew actions, it uses a fixed id
 * and shows the given name as its message.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCertificatePinAction : RenewUserAction
{
    private const string FixedId = "renew-certificate-pin";

    public RenewCertificatePinAction(string name)
        : base(FixedId, name)
    {
    }

    public string Pin { get; set; }

    public override string ToString()
    {
        return "Name: " + Name;
    }

    public override string Type => "renewCertificatePin";
}
