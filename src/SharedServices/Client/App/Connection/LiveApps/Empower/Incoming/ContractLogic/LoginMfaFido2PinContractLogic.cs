using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginMfaFido2PinContractLogic : EmpowerContractLogic<LoginMfaCodeContract>
{
    public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract)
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

        action.Fido2Pin = contract.Pin;
        action.RemoveErrorMessage();
        action.Submit();
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
