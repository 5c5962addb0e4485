/*
 * Handles an incoming Empower request that changes the locale. It hands the contract's locale to
 * the status provider.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic : EmpowerContractLogic<SetLocaleContract>
{
    public SetLocaleContractLogic(SetLocaleContract contract) : base(contract)
    {
        
    }

    protected override EmpowerJsonRpcResult Process(SetLocaleContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        statusProvider.SetLocale(contract.Locale);
        // Answers with the general success return code, converted to a result, rather than a
        // boolean true.
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
