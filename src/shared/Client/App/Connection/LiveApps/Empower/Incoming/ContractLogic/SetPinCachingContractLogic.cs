/*
 * Handles an incoming Empower request that enables or disables PIN caching. It forwards the
 * contract's flag to the status provider and answers with a true result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetPinCachingContractLogic : EmpowerContractLogic<SetPinCachingContract>
{
    public SetPinCachingContractLogic(SetPinCachingContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetPinCachingContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetPinCaching(contract.PinCaching);
        // Returns true whatever the flag was; exceptions from the setter are not caught.
        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
