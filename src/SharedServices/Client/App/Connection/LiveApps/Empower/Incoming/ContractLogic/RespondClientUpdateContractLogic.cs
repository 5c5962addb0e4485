using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondClientUpdateContractLogic(RespondGenericContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        RespondGenericContract contract, 
        ILoginAction loginAction, 
        StatusProvider statusProvider, 
        IActionCenterSession actionCenter)
    {
        var userAction = actionCenter.GetUserActionFromId(contract.Id);
        if (userAction is not NewClientUpdateAction clientUpdateAction)
        {
            throw new Exception($"Could not find clientUpdateAction with id '{contract.Id}'");
        }

        clientUpdateAction.Processing = true;
        clientUpdateAction.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
