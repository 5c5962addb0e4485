/*
 * Runs incoming requests against the client's status provider. EmpowerContractLogic binds one
 * request payload at construction and, when run, passes it to a subclass's Process together with
 * the current login action, the status provider and that provider's action center.
 * EmpowerIncomingContractLogic is the entry point: on each call it looks up the first pending
 * login action, runs the handler, converts any exception into InternalError and unwraps the result
 * into a plain object. It also forwards lifecycle commands such as logout, shutdown, suspend and
 * resume straight to the status provider.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using ILoginAction = Shared.Client.Logic.Components.Ui.ProviderActions.ILoginAction;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

public abstract class EmpowerContractLogic<TContract>
{
    private readonly TContract _contract;

    protected abstract EmpowerJsonRpcResult Process(TContract contract, ILoginAction loginAction, StatusProvider statusProvider, IActionCenterSession actionCenter);

    protected EmpowerContractLogic(TContract contract)
    {
        _contract = contract;
    }

    public EmpowerJsonRpcResult Process(ILoginAction loginAction, StatusProvider statusProvider)
    {
        return Process(_contract, loginAction, statusProvider, statusProvider.ActionCenter);
    }
}

public class EmpowerIncomingContractLogic : IDisposable
{
    private           StatusProvider  _statusProvider;

    public EmpowerIncomingContractLogic(StatusProvider statusProvider)        => _statusProvider = statusProvider;
    /// <summary>
    /// Evaluated on every access, so each request sees the login action pending at that moment
    /// rather than one captured at construction.
    /// </summary>
    private ILoginAction LoginAction => _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();
    private AppSettings  AppSettings => _statusProvider.AppSettings;

    public void Dispose()
    {
       
    }
    public void Logout()
    {
        // The argument passed is the negation of the KeepCredentials setting.
        _statusProvider.Logout(!AppSettings.KeepCredentials);
    }

    public void Shutdown()
    {
        _statusProvider.Shutdown();
    }

    public async Task SuspendAsync()
    {
        await _statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        _statusProvider.Resume();
    }
    public void PortalIntroductionShown()
    {
        _statusProvider.PortalIntroductionShown();
    }
    
    public object? ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
    {
        return RunContractResponse(contractLogic).GetResultObject();
    }

    private EmpowerJsonRpcResult RunContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
    {
        try
        {
            return contractLogic.Process(LoginAction, _statusProvider);
        }
        catch (Exception e)
        {
            // The full exception text goes only to the log; the caller receives the fixed
            // InternalError (-2) result.
            Log.Error($"Error while handling empower requests. $'{e}'");
            return EmpowerJsonRpcReturnCodes.InternalError;
        }
    }
}
