using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateRefreshLogic : EmpowerLoginActionContractLogic<LoginCertificateContract, CertificateLoginAction>
{
    public LoginCertificateRefreshLogic(LoginCertificateContract contract)
        : base(contract)
    {
    }

    protected override void SetLoginActionData(
        CertificateLoginAction action,
        LoginCertificateContract contract)
    {
        action.Refresh = true;
        action.Submit();
    }
}
