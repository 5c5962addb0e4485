using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract>
{
    public RemoveProfileContractLogic(SetProfileContract contract)
        : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(SetProfileContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        var profileList = statusProvider.SetupLogic.ListProfiles();
        var profile = profileList.FirstOrDefault(x => x.ExtractedId == contract.Profile);

        foreach (Profile existingProfile in profileList.Where(x => x.Equals(profile) || (profile?.Grouping?.GroupId != null
                                                                                                       && profile.Grouping.GroupId.Equals(x.Grouping?.GroupId))))
        {
            statusProvider.ShouldAutoLogin = false;
            statusProvider.SetupLogic.RemoveProfileAsync(existingProfile);
        }

        return EmpowerJsonRpcReturnCodes.GeneralSuccess;
    }
}
