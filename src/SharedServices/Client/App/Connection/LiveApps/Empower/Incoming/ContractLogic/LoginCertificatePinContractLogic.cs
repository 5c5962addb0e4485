using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificatePinContractLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificatePinContractLogic(LoginCertificateContract contract)
        : base(contract)
    {
    }

    protected override void SetLoginActionData(
        CertificateLoginAction action,
        LoginCertificateContract contract)
    {
        if (contract.CancelPin)
            action.SetCancelPin();
        else
            action.Pin = contract.Pin.ToSecureString();
    }
}
