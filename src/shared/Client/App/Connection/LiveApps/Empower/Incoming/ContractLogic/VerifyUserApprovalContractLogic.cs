using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Handles a request confirming user approval. The contract's content is not read.
/// </summary>
public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
{
    public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Blocks until the setup logic finishes accepting the approval. Exceptions are not caught,
        // so a failure propagates instead of producing an error result.
        statusProvider.SetupLogic.AcceptUserApprovalAsync().GetResult();

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
