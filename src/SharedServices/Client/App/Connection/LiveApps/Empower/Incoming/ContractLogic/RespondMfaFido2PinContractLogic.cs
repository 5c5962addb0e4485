using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2PinContractLogic : EmpowerUserActionContractLogic<RespondMfaContract, OtpAction>
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract)
        : base(contract)
    {
    }

    protected override void SetActionData(RespondMfaContract contract, OtpAction action)
    {
        action.Fido2Pin = contract.Pin;
    }
}
