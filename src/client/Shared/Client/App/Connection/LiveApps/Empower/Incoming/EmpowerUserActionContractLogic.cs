/*
 * Base for replies to user actions. The contract's id is looked up on the status provider, the
 * found action must match the expected action type, and only then does the subclass copy the reply
 * data onto it before its error message is cleared and it is submitted. Validation runs in two
 * steps, a shared lookup in the default class and a type check here, and each step yields its own
 * error result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using IUserAction = Shared.Client.Logic.Components.Ui.ProviderActions.IUserAction;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

public abstract class EmpowerUserActionContractLogic<TContract, TActionType> : EmpowerContractLogic<TContract>
    where TContract : UserActionContract
    where TActionType : IUserAction
{
    protected abstract void SetActionData(TContract contract, TActionType action);

    protected EmpowerUserActionContractLogic(TContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // On success ValidateUserActionBase has already set jsonRpcResult to GeneralSuccess, and
        // that same value is returned after submitting.
        if (!ValidateUserAction(contract.Id, statusProvider, out var action, out var jsonRpcResult))
            return jsonRpcResult;

        SetActionData(contract, action);
        action.RemoveErrorMessage();
        action.Submit();
        return jsonRpcResult;
    }

    private static bool ValidateUserAction(string id, StatusProvider statusProvider, out TActionType validatedAction, out EmpowerJsonRpcResult jsonRpcResult)
    {
        // default! fills the out parameter on the failure paths; callers read it only after a true
        // result.
        validatedAction = default!;
        if (!EmpowerDefaultUserActionContractLogic.ValidateUserActionBase(id, statusProvider, out var action, out jsonRpcResult)) return false;
        // An action that exists but has the wrong type yields GeneralError (-1), distinct from
        // UaRequestNotFoundError (-2001) for an unknown id.
        if (action is not TActionType typedAction)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
            return false;
        }

        validatedAction = typedAction;
        return true;
    }
}

public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
{
    protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract)
        : base(contract)
    {
    }

    protected override void SetActionData(RespondGenericContract contract, IUserAction action)
    {
        //Left empty because there are no fields that need mapping
    }

    /// <summary>
    /// Shared first validation step, also used by the typed subclasses, that only checks whether an
    /// action with the given id exists.
    /// </summary>
    public static bool ValidateUserActionBase(string id, StatusProvider statusProvider, out IUserAction? validatedAction, out EmpowerJsonRpcResult jsonRpcResult)
    {
        jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
        validatedAction = null;
        var action = statusProvider.GetUserActionFromId(id);
        // An id with no matching action returns false with UaRequestNotFoundError, and
        // validatedAction stays null.
        if (action == null)
        {
            jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
            return false;
        }

        validatedAction = action;
        return true;
    }
}
