/*
 * Handles a request that reports the client's environment. It passes locale, OS, version, device
 * id, browser and host from the contract to the status provider in one call.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetSystemInformationContractLogic : EmpowerContractLogic<SetSystemInformationContract>
{
    public SetSystemInformationContractLogic(SetSystemInformationContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetSystemInformationContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        // Fields are passed positionally, so their order must match the SetSystemInformation
        // signature.
        statusProvider.SetSystemInformation(
            contract.Locale,
            contract.Os,
            contract.Version,
            contract.DeviceId,
            contract.Browser,
            contract.Host);
        // Success is reported without checking any of the values.
        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
