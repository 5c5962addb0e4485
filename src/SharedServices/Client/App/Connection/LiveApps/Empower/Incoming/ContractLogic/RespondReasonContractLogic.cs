using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic : EmpowerUserActionContractLogic<RespondReasonContract, ReasonAction>
{
    public RespondReasonContractLogic(RespondReasonContract contract) : base(contract)
    {
    }

    protected override void SetActionData(RespondReasonContract contract, ReasonAction action)
    {
        action.Reason = contract.Reason;
    }
}
