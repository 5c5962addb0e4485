/*
 * Builds the setup-only view contract, holding just the shared setup section from
 * CreateSetupContract for the given setup and model.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class SetupView(Setup setup)
{
    public SetupDataContract GetContract(Types.ModelData model)
    {
        return new SetupDataContract
        {
            Setup = EmpowerOutgoingContractLogic.CreateSetupContract(setup, model),
        };
    }
}
