/*
 * Handles an incoming Empower request that sets whether credentials are kept. It forwards the
 * contract's flag to the status provider and answers with a true result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetKeepCredentialsContractLogic : EmpowerContractLogic<SetKeepCredentialsContract>
{
    public SetKeepCredentialsContractLogic(SetKeepCredentialsContract contract) : base(contract)
    {
        
    }
    
    protected override EmpowerJsonRpcResult Process(SetKeepCredentialsContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Only the status provider's setter is called; the other parameters go unused.
        statusProvider.SetKeepCredentials(contract.KeepCredentials);
        
        // Any exception from the setter propagates; it is not turned into an error result.
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
