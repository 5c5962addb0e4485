/*
 * Handles a request to create a new profile from a URL. It records the auto-login choice, waits
 * for the setup logic to create the profile, and returns the new profile's outgoing contract.
 * ErrorMessageException and InvalidOperationException become error results carrying the exception
 * message; other exceptions propagate.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : EmpowerContractLogic<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    protected override EmpowerJsonRpcResult Process(UrlContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter)
    {
        try
        {
            // Set before creation, and it stays set even if creating the profile throws.
            statusProvider.ShouldAutoLogin = contract.AutoLogin;
            
            // Blocks on the async creation through GetResult, so Process stays synchronous.
            var newProfile = statusProvider.SetupLogic.CreateNewProfileAsync(contract.Url).GetResult();

            return EmpowerJsonRpcResult.CreateResult(newProfile.CreateOutgoingContract());
        }
        catch (ErrorMessageException e)
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
        catch (InvalidOperationException e)
        {
            return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(e.Message);
        }
    }
}
