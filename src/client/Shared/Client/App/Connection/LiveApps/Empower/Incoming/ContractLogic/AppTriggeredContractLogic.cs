/*
 * Notifies the action center session that the live app named by the contract's id was triggered
 * and answers with the shared success result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
{
    public AppTriggeredContractLogic(AppTriggeredContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        actionCenter.AppTriggered(contract.Id!); //assuming model validation makes this not null
        // The result does not depend on AppTriggered; exceptions escape to RunContractResponse,
        // which maps them to InternalError.
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
