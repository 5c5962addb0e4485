using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
{
    public LoginMfaCodeContractLogic(LoginMfaCodeContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(
        LoginMfaCodeContract contract,
        ILoginAction loginAction,
        StatusProvider statusProvider,
        IActionCenterSession actionCenter)
    {
        if (loginAction is not OnBoardingOtpAction action)
            return EmpowerJsonRpcReturnCodes.GeneralError;

        action.Otp = contract.Pin;
        action.RemoveErrorMessage();
        action.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
