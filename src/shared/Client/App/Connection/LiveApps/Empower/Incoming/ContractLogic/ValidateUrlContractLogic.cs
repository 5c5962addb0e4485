/*
 * Checks a controller URL and reports whether it matches an existing profile. Known groups are
 * gathered from the profiles' ConfiguringCollective values and given to the URL validator. A
 * matching profile with no Grouping returns its name. Any other valid URL returns true, and an
 * invalid one returns the validator's user-friendly error.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : EmpowerContractLogic<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        try
        {
            // Empty or null collective names are dropped and duplicates are removed before
            // validation.
            var knownGroups = statusProvider.SetupLogic.ListProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            var parsedUrl = UrlFormatter.ValidateControllerUrl(contract.Url, knownGroups, out var urlConfig);

            // Looks up by the parsed URL together with the identity provider name taken from the
            // URL config.
            var profile = statusProvider.SetupLogic.FindProfile(parsedUrl, urlConfig.IdentityProviderName);
            // A matching profile that has a Grouping is treated like no match and falls through to
            // true.
            if (profile is { Grouping: null })
            {
                return EmpowerJsonRpcResult.CreateResult(new ExistingProfileResultContract { Name = profile.Name });
            }
        }
        catch (UrlException e)
        {
            // The URL itself is not written to the log; only the user-friendly message goes back
            // to the caller.
            Log.Warn("Requested URL is invalid");
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.UserFriendlyError);
        }

        return EmpowerJsonRpcResult.CreateResult(true);
    }
}
