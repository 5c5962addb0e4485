/*
 * Base for login requests: checks that the pending login action has the expected type, lets the
 * subclass copy the request fields onto it, then clears any shown error message and submits the
 * action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;
public abstract class EmpowerLoginActionContractLogic<TContract, TLoginActionType> : EmpowerContractLogic<TContract>
    where TContract : LoginContract
    where TLoginActionType : ILoginAction
{
    protected abstract void SetLoginActionData(TLoginActionType action, TContract contract);


    protected EmpowerLoginActionContractLogic(TContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // A null or differently typed login action means the client is not on the matching login
        // step; the request is rejected with LoginStateInvalid (-101) and the action is left
        // untouched.
        if (loginAction is not TLoginActionType action)
        {
            Log.Warn($"Invalid state - unable to login with on view '{loginAction}'");
            return EmpowerJsonRpcReturnCodes.LoginStateInvalid;
        }

        SetLoginActionData(action, contract);
        // Clearing the old error before Submit keeps a previous failure message from showing
        // alongside the new attempt.
        action.RemoveErrorMessage();
        action.Submit();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }


}
