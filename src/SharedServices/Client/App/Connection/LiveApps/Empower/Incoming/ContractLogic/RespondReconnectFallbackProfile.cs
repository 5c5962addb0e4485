using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReconnectFallbackProfile : EmpowerContractLogic<RespondGenericContract>
{
    public RespondReconnectFallbackProfile(RespondGenericContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        RespondGenericContract contract, 
        ILoginAction loginAction, 
        StatusProvider statusProvider,
        IActionCenterSession actionCenter)
    {
        statusProvider.SetupLogic
            .ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        return EmpowerJsonRpcResult.CreateResult(new RespondGenericContract());
    }
}

public class RespondCancelReconnectFallbackProfile : EmpowerContractLogic<RespondGenericContract>
{
    public RespondCancelReconnectFallbackProfile(RespondGenericContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        RespondGenericContract contract, 
        ILoginAction loginAction, 
        StatusProvider statusProvider, 
        IActionCenterSession actionCenter)
    {
        statusProvider.AbortProfileSelection();
        return EmpowerJsonRpcResult.CreateResult(new RespondGenericContract());
    }
}
