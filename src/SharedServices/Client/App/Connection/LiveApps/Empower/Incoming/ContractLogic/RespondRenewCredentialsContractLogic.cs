using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic : EmpowerUserActionContractLogic<RespondCredentialsContract, RenewCredentialsAction>
{
    public RespondRenewCredentialsContractLogic(RespondCredentialsContract contract)
        : base(contract)
    {
    }

    protected override void SetActionData(RespondCredentialsContract contract, RenewCredentialsAction action)
    {
        action.Password = contract.Password;
    }
}
