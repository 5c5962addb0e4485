/*
 * Keeps one gateway control channel alive and authenticated, driven by repeated Process calls that
 * do work only when the reconnect retry timer has timed out. Token-provider and device-claims
 * events never talk to the channel directly; they only set flags such as _tokenAction and
 * _hasIncomingTokenDuringRequest, which the next Process pass turns into a login or update-tokens
 * request. Each request is started once, and its handler is kept in a field and polled on later
 * passes until a result is collected. Exceptions raised during a pass are mapped to token
 * refreshes, timer resets or a blocked timer, and Dispose disposes the channel and unsubscribes
 * the handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

public class GatewayLogic : IGatewayLogic
{
    /// <summary>
    /// Null until the first pass creates it and again after DisposeControlChannel; a Disconnected
    /// client is disposed and replaced within the same pass.
    /// </summary>
    private IControlChannelClient _controlChannelClient;
    /// <summary>
    /// In-flight request handlers survive between passes so that one request is polled until its
    /// result is collected. Both are cleared when the channel is disposed or recreated, and the
    /// update handler is also cleared when a new token arrives.
    /// </summary>
    private IControlChannelRequestHandler _loginRequestHandler;
    private IControlChannelRequestHandler _updateTokensRequestHandler;
    /// <summary>
    /// True after a claims-token refresh was requested; login is held back until
    /// HandleClaimsTokenUpdated clears it, so the old token is not sent again.
    /// </summary>
    private bool _waitingClaimsTokenUpdate;
    /// <summary>
    /// Set by every accepted token event and cleared when a login or update request is built, so
    /// after a successful request it tells whether another update must follow.
    /// </summary>
    private bool _hasIncomingTokenDuringRequest;
    private enum TokenActions
    {
        Nothing,
        Login,
        Update
    }
    /// <summary>
    /// Starts at Login so the first connected pass logs in; incoming tokens never downgrade Login
    /// to Update.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;

    /// <summary>
    /// Cleared after any pass that returns without throwing, so reconnects are blocked only when
    /// two consecutive passes raise ClaimsTokenInvalidException.
    /// </summary>
    private bool _invalidClaimsTokenDetected;
    /// <summary>
    /// Null means nothing to send; a non-empty list waits for _unreachableSiteTimer, while an empty
    /// one is sent on the next free pass.
    /// </summary>
    private IEnumerable<string> _pendingUnreachableSites;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// True while disconnected, while a login or update is pending, or while unreachable sites are
    /// waiting to be sent.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
    public string GatewayName { get; }

    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;
    private readonly RetryTimer _reconnectRetryTimer;
    private readonly RetryTimer _unreachableSiteTimer;
    private readonly string _siteId;
    private readonly string _debugName;

    private readonly object _controlChannelDisposeLock = new object();

    public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory,
        ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer,
        RetryTimer unreachableSiteTimer)
    {
        _siteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;

        _tokenProvider = tokenProvider;
        _controlChannelFactory = controlChannelFactory;
        _reconnectRetryTimer = increasingRetryTimer;
        _unreachableSiteTimer = unreachableSiteTimer;
        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;

        _deviceTokenConsumer = deviceTokenConsumer;
        _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
    }

    private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
    {
        _reconnectRetryTimer.TimeoutBehavior = behavior;
    }

    /// <summary>
    /// Only re-queues the login; the existing channel is kept and the login is sent on it during
    /// the next pass.
    /// </summary>
    public void ForceReconnect()
    {
        _tokenAction = TokenActions.Login;
    }

    /// <summary>
    /// Replaces any list still waiting instead of merging with it.
    /// </summary>
    public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
    {
        _pendingUnreachableSites = siteNames;

        if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
        {
            // we have already sent unreachable sites and set the timer to normal (so we will wait a bit before sending)
            // add some buffer so new sites will be picked up before sending
            _unreachableSiteTimer.AddTimeoutBuffer(3d);
        }
    }

    /// <summary>
    /// Dropping the in-flight update handler makes the next pass build a fresh request with the
    /// newest tokens; the dropped request's result is never read.
    /// </summary>
    private void NewTokenArrived()
    {
        _hasIncomingTokenDuringRequest = true;
        _updateTokensRequestHandler = null;
        if (_tokenAction != TokenActions.Login)
        {
            _tokenAction = TokenActions.Update;
        }
    }

    private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
    {
        if (authenticationData == null)
        {
            return;
        }

        Log.Debug(_debugName.CreateCallerLog(
            $"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

        NewTokenArrived();
        // Unblocks a login that was held back waiting for this token.
        _waitingClaimsTokenUpdate = false;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        // Expired entitlement tokens are ignored; the handler does all its work synchronously and
        // returns a completed task.
        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            return Task.CompletedTask;
        }

        Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));

        NewTokenArrived();

        return Task.CompletedTask;
    }

    private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        // Stricter than the entitlement handler: device claims are only forwarded when entitlement
        // tokens are Valid, not merely unexpired.
        if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is not TokenValidity.Valid)
        {
            Log.Debug(_debugName.CreateCallerLog(
                "Not updating device claims because tokens are not valid yet."));
            return;
        }

        Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));

        NewTokenArrived();
    }

    public void Dispose()
    {
        CleanUp();
    }

    /// <summary>
    /// The channel is disposed before unsubscribing, and setting Nothing stops any pending login or
    /// update on a later pass.
    /// </summary>
    private void CleanUp()
    {
        DisposeControlChannel();
        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
        _waitingClaimsTokenUpdate = false;
        _tokenAction = TokenActions.Nothing;
    }

    /// <summary>
    /// Handler fields are cleared even when there is no client, and the factory is cleaned up
    /// before the client is disposed; the lock keeps two callers from disposing the same client.
    /// </summary>
    private void DisposeControlChannel()
    {
        lock (_controlChannelDisposeLock)
        {
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            if (_controlChannelClient == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
            _controlChannelFactory.CleanUp();
            _controlChannelClient.Dispose();
            _controlChannelClient = null;
        }
    }

    /// <summary>
    /// Restarting the timer with Normal before the work means a failed or throwing pass leaves it
    /// armed for a later retry, while any non-Failed result resets it. IsConnected is set true only
    /// on Success with a Connected channel; Continue and Aborted return without touching it, and
    /// Failed or any caught exception falls through to set it false.
    /// </summary>
    public void Process(Time currentTime)
    {
        if (!_reconnectRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

            var processResult = ProcessInternal(currentTime);

            _invalidClaimsTokenDetected = false;
            if (processResult != ProcessResult.Failed)
            {
                _reconnectRetryTimer.Reset();
                if (processResult == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                {
                    IsConnected = true;
                }

                return;
            }
        }
        catch (ClaimsTokenInvalidException ex)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {ex.Message}."));

            // Second consecutive invalid claims token, so no further refresh is attempted.
            if (_invalidClaimsTokenDetected)
            {
                // block additional reconnects
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            else
            {
                _invalidClaimsTokenDetected = true;

                Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));

                // When the provider accepts the refresh, login is re-queued but held until the new
                // claims token arrives through HandleClaimsTokenUpdated.
                if (_tokenProvider.RefreshClaimsToken(ex.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
        }
        catch (NewClaimsTokenRequiredException ex)
        {
            Log.Warn(_debugName.CreateCallerLog(
                $"Rejected the claims token. Reason: {ex.Message}. Will try to refresh."));

            _reconnectRetryTimer.Reset();

            // Same pattern as the invalid-token case: on true, login is re-queued and waits for a
            // replacement claims token.
            if (_tokenProvider.UpdateTokenId(ex.TokenId, 0))
            {
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true;
            }
        }
        catch (NewEntitlementTokenRequiredException ex)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{ex.Message}."));

            _reconnectRetryTimer.Reset();

            // No login is queued here; the return value is ignored and _tokenAction is left
            // unchanged.
            _tokenProvider.UpdateTokenId(ex.TokenId, 0);
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{ex.Message}'."));
            // block additional reconnects
            ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
        }
        catch (SessionNotFoundException)
        {
            Log.Warn(_debugName.CreateCallerLog("Session not found."));

            _reconnectRetryTimer.Reset();
            // Logs in again on the existing channel with the current claims token, without waiting
            // for a new one.
            _tokenAction = TokenActions.Login;
            _waitingClaimsTokenUpdate = false;
        }
        catch (System.IO.IOException ex)
        {
            Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{ex.Message}'."));
        }
        catch (Exception ex) when (ex is InvalidDeviceClaimsException or OperationFailedException)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{ex.Message}'."));
        }

        // Reached on a Failed result and after every caught exception.
        IsConnected = false;
    }

    /// <summary>
    /// Expired claims or entitlement tokens fail the pass before any connection is attempted. An
    /// existing client goes straight to ProcessApis; otherwise a new client is created, stale
    /// handlers are dropped and Login is forced, so every fresh channel starts with a login. A
    /// factory IOException returns Failed, which Process turns into IsConnected false.
    /// </summary>
    private ProcessResult ProcessInternal(Time currentTime)
    {
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
            _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            return ProcessResult.Failed;
        }

        if (_controlChannelClient?.Connection == Connection.Disconnected)
        {
            Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
            IsConnected = false;
            DisposeControlChannel();
        }

        if (_controlChannelClient != null)
        {
            return ProcessApis(currentTime);
        }

        // Create connections
        Log.Info(_debugName.CreateCallerLog("Creating a new connection."));

        IControlChannelClient controlChannelClient;
        try
        {
            controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
        }
        catch (System.IO.IOException ex)
        {
            Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {ex.Message}."));
            return ProcessResult.Failed;
        }

        _controlChannelClient = controlChannelClient;
        _loginRequestHandler = null;
        _updateTokensRequestHandler = null;
        _tokenAction = TokenActions.Login; // Make sure we login after (re)connect

        return ProcessApis(currentTime);
    }

    private bool ControlChannelConnected()
    {
        return _controlChannelClient?.Connection == Connection.Connected;
    }

    /// <summary>
    /// While the channel is not yet Connected this reports Success and waits. The login step runs
    /// unless a claims token is awaited. A login that succeeds with no token arriving meanwhile
    /// ends at Nothing, while one that saw a new token falls through to an update in the same pass.
    /// A successful update that saw yet another token returns Continue with Update still set, so
    /// the next pass sends again; a Failed update keeps Update for a retry, and Aborted (nothing to
    /// send) just clears the action.
    /// </summary>
    private ProcessResult ProcessApis(Time currentTime)
    {
        if (!ControlChannelConnected())
        {
            return ProcessResult.Success;
        }

        if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
        {
            var loginResult = HandleLoginRequest(_controlChannelClient);
            if (loginResult != ProcessResult.Aborted)
            {
                if (loginResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                }

                if (loginResult != ProcessResult.Success)
                {
                    return loginResult;
                }

                Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
            }
            else
            {
                return loginResult;
            }

            if (!_hasIncomingTokenDuringRequest)
            {
                _tokenAction = TokenActions.Nothing;
                return loginResult;
            }

            _tokenAction = TokenActions.Update;
        }

        if (_tokenAction == TokenActions.Update)
        {
            var updateTokensResult = HandleUpdateTokensRequest(_controlChannelClient);
            if (updateTokensResult != ProcessResult.Aborted)
            {
                if (updateTokensResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                }

                if (updateTokensResult != ProcessResult.Success)
                {
                    return updateTokensResult;
                }

                Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                if (_hasIncomingTokenDuringRequest)
                {
                    return ProcessResult.Continue;
                }
            }

            _tokenAction = TokenActions.Nothing;
        }

        // Unreachable sites are sent only when no token action is pending. Example: a non-empty
        // list with an Inactive timer arms the timer and returns; passes before its timeout return
        // Success, and the first pass after it sends the list, clears it and resets the timer.
        if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
        {
            if (_pendingUnreachableSites.Any())
            {
                if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                {
                    _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                    return ProcessResult.Success;
                }

                if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                {
                    return ProcessResult.Success;
                }
            }

            Log.Debug(
                _debugName.CreateCallerLog(
                    $"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));

            _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
            _pendingUnreachableSites = null;
            _unreachableSiteTimer.Reset();
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Entitlement expiry is checked against local DateTime.Now; with no entitlement token the
    /// comparison is false and login proceeds. An expired token resets the retry timer, passes the
    /// token id to the provider and aborts this login attempt, leaving _tokenAction at Login for a
    /// later pass.
    /// </summary>
    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
        var entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
        if (entitlementTokenInfo?.ExpirationTime < DateTime.Now)
        {
            Log.Warn(_debugName.CreateCallerLog(
                "Entitlement Token has expired. Will renew."));

            _reconnectRetryTimer.Reset();
            _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId, 0);

            return ProcessResult.Aborted;
        }

        // Builds the request only on the first call, and later passes poll the same handler; a
        // null handler means there is no claims token.
        _loginRequestHandler ??= CreateLoginRequest(controlChannelClient);
        if (_loginRequestHandler == null)
        {
            return ProcessResult.Aborted;
        }

        if (!_loginRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        // The handler is cleared before its result is read, so the next login starts a new
        // request.
        IControlChannelRequestHandler loginRequest = _loginRequestHandler;
        _loginRequestHandler = null;
        return loginRequest.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    /// <summary>
    /// A claims token is required, while the device claims and entitlement tokens are passed as
    /// they are, possibly null. Resetting _hasIncomingTokenDuringRequest here means only tokens
    /// arriving after the request starts trigger a follow-up update.
    /// </summary>
    private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (claimsToken == null)
        {
            _loginRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Logging in."));
        _hasIncomingTokenDuringRequest = false;

        return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
    }

    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
        _updateTokensRequestHandler ??= CreateTokenUpdateRequest(controlChannelClient);
        if (_updateTokensRequestHandler == null)
        {
            return ProcessResult.Aborted;
        }

        if (!_updateTokensRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        IControlChannelRequestHandler updateTokensRequestHandler = _updateTokensRequestHandler;
        _updateTokensRequestHandler = null;
        return updateTokensRequestHandler.GetResult() ? ProcessResult.Success : ProcessResult.Failed;
    }

    /// <summary>
    /// Expired claims or entitlement tokens are sent as null rather than skipped; only when all
    /// three are null is no request built, which the caller reports as Aborted.
    /// </summary>
    private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
    {
        ClaimsToken claimsToken = _tokenProvider.ClaimsTokenValidity == TokenValidity.Expired
            ? null
            : _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken =
            _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired
                ? null
                : _tokenProvider.GetEntitlementToken(_siteId);

        if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
        {
            _updateTokensRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Updating tokens."));

        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
    }
}
