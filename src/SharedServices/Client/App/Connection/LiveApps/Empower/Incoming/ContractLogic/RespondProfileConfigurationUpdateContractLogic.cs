using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondProfileConfigurationUpdateContractLogic : EmpowerContractLogic<RespondGenericContract>
{
    public RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract)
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
        if (userAction is not ProfileConfigurationUpdateAction profileConfigurationUpdateAction)
        {
            throw new Exception($"Could not find Profile Configuration Update with id '{contract.Id}'");
        }

        profileConfigurationUpdateAction.Processing = true;
        profileConfigurationUpdateAction.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
