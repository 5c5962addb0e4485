/*
 * Handles a request to switch to a named profile. It turns auto login off and asks the status
 * provider to switch. It answers with the general success code, or an error result carrying the
 * message of an InvalidOperationException.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public SetProfileContractLogic(SetProfileContract contract) : base(contract)
    {
        
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        try
        {
            // Cleared before switching and stays false even if SwitchProfile throws.
            statusProvider.ShouldAutoLogin = false;
            
            statusProvider.SwitchProfile(contract.Profile);
            
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException is mapped; other exceptions propagate to the caller.
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
