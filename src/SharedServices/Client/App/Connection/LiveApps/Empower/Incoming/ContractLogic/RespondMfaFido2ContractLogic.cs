using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2ContractLogic : EmpowerDefaultUserActionContractLogic
{
    public RespondMfaFido2ContractLogic(RespondGenericContract contract)
        : base(contract)
    {
    }
}
