/*
 * Answers an entitlements query with the contracts produced by the session details handler,
 * turning the expected failures into error results that keep their own message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
public class GetEntitlementsContractLogic : EmpowerContractLogic<EmptyContract>
{
    public GetEntitlementsContractLogic(EmptyContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(EmptyContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        try {
            // The null-forgiving operator does not guard SessionDetailsHandler; if it is null, the
            // NullReferenceException is not caught below and reaches RunContractResponse, which
            // returns InternalError.
            return EmpowerJsonRpcResult.CreateResult(statusProvider.SessionDetailsHandler!.GetEntitlementsContracts());
        }
        catch(ErrorMessageException ex)
        {
            // The exception's own message is passed back, so the caller sees the specific reason
            // instead of the generic InternalError text.
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
        }
        catch (System.InvalidOperationException ex)
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(ex.Message);
        }
    }
}
