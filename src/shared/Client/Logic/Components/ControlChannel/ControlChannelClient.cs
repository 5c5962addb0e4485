/*
 * Sends login, token-update and unreachable-sites requests to a gateway control channel over a
 * StreamJsonRpc connection, as parameter objects stamped with the API version. Each request
 * returns a handler at once, and a continuation on the default scheduler completes it later with a
 * success flag or an exception mapped from the RPC error code. The claims and entitlement token
 * ids from the latest login or update are kept so that token exceptions can name them. Connection
 * starts as Connected and becomes Disconnected when the RPC raises Disconnected or the client is
 * disposed.
 */
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

public class ControlChannelClient : IControlChannelClient
{
    public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
    {
        Connection = Interfaces.Connection.Connected;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = rpc;
        // The RPC object passed in is assumed to be connected already, which is why Connection
        // starts as Connected.
        _rpc.Disconnected += HandleDisconnect;
    }

    public Interfaces.Connection Connection { get; private set; }


    public void Dispose()
    {
        // The handler is detached before disposing, so the explicit call below marks the state
        // exactly once; its null arguments skip the reason logging.
        _rpc.Disconnected -= HandleDisconnect;
        _rpc.Dispose();
        HandleDisconnect(null, null);
    }

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
        // The ids are stored before the request is sent so that a token error arriving later can
        // report which token was rejected.
        _claimsTokenId = claimsToken.Info.TokenId;
        _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        AuthTokenContract data = new() { ClaimsToken = claimsToken.Token, UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken), EntitlementToken = entitlementToken.Raw };
        return BeginRequest<bool>("login", data);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        Log.Debug(_debugName.CreateCallerLog($"Begin update-tokens request."));
        // Any of the three tokens may be null. A null token keeps its previously stored id and
        // sends a null field in the contract.
        if (claimsToken != null)
        {
            _claimsTokenId = claimsToken.Info.TokenId;
        }
        if (entitlementToken != null)
        {
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
        }

        AuthTokenContract data = new() { ClaimsToken = claimsToken?.Token, UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken), EntitlementToken = entitlementToken?.Raw };
        return BeginRequest<bool>("update-tokens", data);
    }

    public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
    {
        Log.Debug(_debugName.CreateCallerLog($"Begin send unreachable sites request."));
        UnreachableSitesContract data = new() { Sites = siteNames };
        // The returned handler is discarded, so the caller receives no completion result for this
        // request.
        BeginRequest<bool>("unreachable-sites", data);
    }

    /// <summary>
    /// T only types the RPC reply, and the reply value is ignored. The handler always receives an
    /// AsyncRequestResult&lt;bool&gt; whose flag is true only when the task neither faulted nor was
    /// cancelled.
    /// </summary>
    private ControlChannelRequestHandler BeginRequest<T>(string method, IGatewayContract data)
    {
        data.Version = _apiVersion;
        ControlChannelRequestHandler handler = new(_debugName);
        var timeoutTokenSource = CommunicationHelper.GetTimeoutTokenSource();
        _rpc.InvokeWithParameterObjectAsync<T>(method, data, timeoutTokenSource.Token).ContinueWith(task =>
            {
                // The timeout source is disposed first on every outcome, once the invoke has
                // finished with it.
                timeoutTokenSource.Dispose();
                Log.Debug(_debugName.CreateCallerLog($"Request '{method}' completed."));
                if (task.IsFaulted)
                {
                    // The task's AggregateException is unwrapped to its inner exception, so the
                    // type checks in ConvertFromErrorCode can see the RPC exception.
                    Exception e = task.Exception.InnerException ?? task.Exception;
                    handler.CreateRequest()(new AsyncRequestResult<bool>(false, ConvertFromErrorCode(e)), method);
                }
                else if (task.IsCanceled)
                {
                    // A cancelled invoke, such as one stopped by the timeout token, is reported as
                    // an IOException, the same way a lost connection is.
                    handler.CreateRequest()(new AsyncRequestResult<bool>(false, new System.IO.IOException()), method);
                }
                else
                {
                    handler.CreateRequest()(new AsyncRequestResult<bool>(true, null), method);
                }
            }, CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
        return handler;
    }

    private Exception ConvertFromErrorCode(Exception e)
    {
        Exception exception;
        // The integer error code is cast straight to ControlChannelErrorCodes. For example, 0
        // becomes NoSession and 9 becomes UntrustedClaimsTokenInvalid, while InvalidMessage (2)
        // and any value outside 0 to 9 fall to the default case.
        if (e is RpcException rpcException)
        {
            exception = ConvertFromErrorCode((ControlChannelErrorCodes)rpcException.RpcError.Code, rpcException);
        }
        else if (e is RemoteInvocationException remoteInvocationException)
        {
            exception = ConvertFromErrorCode((ControlChannelErrorCodes)remoteInvocationException.ErrorCode, remoteInvocationException);
        }
        else if (e is ConnectionLostException)
        {
            exception = new System.IO.IOException();
        }
        else
        {
            exception = new OperationFailedException(_debugName.CreateCallerLog($"Request failed. {e.Message}."), e);
        }

        return exception;
    }

    private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
    {
        switch (code)
        {
            case ControlChannelErrorCodes.NoSession:
                return new SessionNotFoundException();
            case ControlChannelErrorCodes.ClaimsTokenInvalid:
                // The claims token id comes from the most recent login or update call, not
                // necessarily from the request that failed.
                return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.ClaimsTokenRevoked:
            case ControlChannelErrorCodes.ClaimsTokenExpired:
                return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);
            case ControlChannelErrorCodes.EntitlementTokenInvalid:
            case ControlChannelErrorCodes.EntitlementTokenExpired:
            case ControlChannelErrorCodes.EntitlementTokenRevoked:
                return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);
            case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                return new InvalidDeviceClaimsException(code.ToString(), e);
            case ControlChannelErrorCodes.ServerError:
                return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);
            default:
                return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
        }
    }

    /// <summary>
    /// Stream errors are logged at debug level and every other disconnect reason as a warning. The
    /// state is set to Disconnected in every case.
    /// </summary>
    private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
    {
        Log.Debug(_debugName.CreateCallerLog($"Control channel is disconnected."));
        if (args is not null)
        {
            string message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
            switch (args.Reason)
            {
                case DisconnectedReason.StreamError:
                    Log.Debug(message);
                    break;
                default:
                    Log.Warn(message);
                    break;
            }
        }
        Connection = Interfaces.Connection.Disconnected;
    }

    /// <summary>
    /// The members carry implicit values 0 to 9, and the casts above depend on them, so reordering
    /// or inserting members changes which exception a given code produces.
    /// </summary>
    private enum ControlChannelErrorCodes
    {
        NoSession,
        ServerError,
        InvalidMessage,
        ClaimsTokenInvalid,
        EntitlementTokenInvalid,
        ClaimsTokenExpired,
        EntitlementTokenExpired,
        EntitlementTokenRevoked,
        ClaimsTokenRevoked,
        UntrustedClaimsTokenInvalid
    }

    private readonly JsonRpc _rpc;
    private readonly int _apiVersion;
    private readonly string _debugName;
    /// <summary>
    /// These two fields are written by the Begin methods and read from the continuation thread when
    /// errors are converted.
    /// </summary>
    private string _claimsTokenId;
    private string _entitlementTokenId;
}
