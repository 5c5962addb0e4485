using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordCertificatePinContractLogic : EmpowerUserActionContractLogic<RespondCertificatePinContract, EnterPasswordCertificatePinAction>
{
    public RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract)
        : base(contract)
    {
    }

    protected override void SetActionData(RespondCertificatePinContract contract, EnterPasswordCertificatePinAction action)
    {
        action.Pin = contract.Pin;
    }
}
