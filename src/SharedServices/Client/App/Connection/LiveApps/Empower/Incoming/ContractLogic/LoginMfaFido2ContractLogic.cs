using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2ContractLogic : EmpowerContractLogic<EmptyContract>
{
    public LoginMfaFido2ContractLogic(EmptyContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        EmptyContract contract,
        ILoginAction loginAction,
        StatusProvider statusProvider,
        IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
            return EmpowerJsonRpcReturnCodes.GeneralError;

        action.RemoveErrorMessage();
        action.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
