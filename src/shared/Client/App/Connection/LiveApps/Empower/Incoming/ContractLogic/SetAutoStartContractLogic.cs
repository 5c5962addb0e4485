/*
 * Handles an incoming Empower request that turns auto start on or off. It passes the contract's
 * flag to the status provider and answers with a true result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract>
{
    public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract)
    {
        
    }
    
    protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetAutoStart(contract.AutoStart);
        
        // Reports true regardless of the flag's value. Exceptions from SetAutoStart are not caught
        // here.
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
