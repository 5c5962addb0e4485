using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondUserActionBackLogic(RespondGenericContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        RespondGenericContract contract, 
        ILoginAction loginAction, 
        StatusProvider statusProvider, 
        IActionCenterSession actionCenter)
    {

        if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(contract.Id, statusProvider, out var action, out var error))
        {
            return error!;
        }

        action!.RemoveErrorMessage();
        actionCenter.SendCurrentState();
        
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
