/*
 * Receives JSON-RPC calls from the control channel through StreamJsonRpc and turns each into a
 * call on the IControlChannelRemedyEvents receiver given at construction. Most methods take the
 * raw JsonNode, deserialize it into a contract type with ConvertToContract, write a debug log
 * line, and pass a typed value object to the receiver. Remedy requests (message, OTP, password,
 * reason) are awaited, either alone with a null group id or as a batch under one group id from the
 * one-of call. Gateway, token, session, app and log notifications are forwarded synchronously.
 * Failures reach the caller as RemoteInvocationException with a JSON-RPC error code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

[SuppressMessage("Design", "CA1030:Use events where appropriate")]
public class ControlChannelClientRpcService
{
    /// <summary>
    /// The receiver is stored as given, with no null check, and every handler below calls it.
    /// </summary>
    public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver) => _receiver = receiver;

    /// <summary>
    /// Handles a set of remedies sharing one GroupId: each action becomes the same value type as in
    /// the standalone methods below, but tagged with the group id instead of null, and named from
    /// the group's DisplayName rather than through ParseRemedyName.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var remedy = ConvertToContract<OneOfContract>(node);
        Log.Debug($"Received one-of with groupId: '{remedy.GroupId}', actionCount: {remedy.Actions.Count}");

        // Actions are dispatched in list order and each handler is awaited before the next starts,
        // so a slow receiver delays the rest of the group.
        foreach (var action in remedy.Actions)
            switch (action.Type)
            {
                case "display-message":
                {
                    await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, remedy.GroupId)).ConfigureAwait(false);
                    break;
                }

                case "otp-authentication":
                {
                    // ProviderId is parsed into a Guid here; if Guid.Parse throws, the exception
                    // leaves the loop and later actions in the group are not dispatched.
                    await _receiver.HandleOtpAsync(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Parse(action.ProviderId), remedy.DisplayName), action.ActionIdentifier, remedy.GroupId))
                        .ConfigureAwait(false);
                    break;
                }

                case "password-authentication":
                {
                    // Unlike the OTP case, ProviderId is handed to RemedyProperties without
                    // conversion.
                    await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, remedy.DisplayName), action.ActionIdentifier, remedy.GroupId))
                        .ConfigureAwait(false);
                    break;
                }

                case "reason":
                {
                    // No provider id is read for a reason action, so Guid.Empty fills that slot.
                    await _receiver.HandleReasonAsync(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, remedy.DisplayName), action.ActionIdentifier, remedy.GroupId))
                        .ConfigureAwait(false);
                    break;
                }

                // Unrecognised action types are skipped without logging; continue moves to the
                // next action just as break would here.
                default:
                {
                    continue;
                }
            }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var displayMessage = ConvertToContract<DisplayMessageContract>(node);
        Log.Debug($"Display Message '{displayMessage.Message}'");
        // A standalone remedy has no group, so null is passed where the one-of path passes
        // GroupId.
        await _receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(displayMessage.Message, displayMessage.ActionIdentifier, null)).ConfigureAwait(false);
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        var remedy = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Otp '{remedy.ProviderId}'");
        // The name comes from ParseRemedyName, so an empty Name falls back to DisplayName.
        await _receiver.HandleOtpAsync(new RemedyOtp(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, new Guid(remedy.ProviderId), ParseRemedyName(remedy)), remedy.ActionIdentifier, null)).ConfigureAwait(false);
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var remedy = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On EnterPassword '{remedy.Message}'");
        await _receiver.HandleEnterPasswordAsync(new RemedyEnterPassword(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, remedy.ProviderId, ParseRemedyName(remedy)), remedy.ActionIdentifier, null)).ConfigureAwait(false);
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var remedy = ConvertToContract<RemedyContract>(node);
        Log.Debug($"On Reason '{remedy.Message}'");
        await _receiver.HandleReasonAsync(new RemedyReason(remedy.Message, new RemedyProperties(remedy.ClaimSuffix, Guid.Empty, ParseRemedyName(remedy)), remedy.ActionIdentifier, null)).ConfigureAwait(false);
    }

    /// <summary>
    /// From here on, handlers return void and call the receiver synchronously; any exception it
    /// throws propagates out of the method.
    /// </summary>
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        var gatewayConfigRelay = ConvertToContract<GatewayConfigRelayContract>(node);
        Log.Debug($"Received gateway config relay with '{gatewayConfigRelay.Gateways.Count}' gateways");
        _receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(gatewayConfigRelay.Gateways));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Log.Debug($"On Token renewal notification '{contract.Id}'");
        _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Log.Debug($"On Token revocation notification '{contract.Id}'");
        _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Log.Debug($"On Session removed notification '{contract.Reason}'");
        _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without UseSingleObjectParameterDeserialization, StreamJsonRpc's regular parameter binding
    /// fills apps, so ConvertToContract is not used and a null dictionary is passed on unchanged
    /// inside AppsContract.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract>? apps)
    {
        // The IsDebugEnabled guard skips serializing the whole dictionary when debug logging is
        // off.
        if (Log.IsDebugEnabled) Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        _receiver.HandleAppUpdate(new AppsContract { Apps = apps });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        // The raw node is logged before conversion, so a payload that ConvertToContract rejects
        // still shows up in the debug log.
        if (Log.IsDebugEnabled) Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        var contract = ConvertToContract<SendLogsContract>(node);
        try
        {
            _receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            // NotImplementedException must be caught before the general Exception clause; it maps
            // to code -33000, while every other failure maps to -32000 and is also logged locally
            // with the full exception.
            throw new RemoteInvocationException("Log collection is not supported on this Client.", -33000, null);
        }
        catch (Exception e)
        {
            Log.Error("Failed to collect logs. " + e);
            throw new RemoteInvocationException("Failed to collect logs. " + e.Message, -32000, null);
        }
    }

    private static string ParseRemedyName(RemedyContract contract)
    {
        // fall back to the display name when no name is set
        if (!string.IsNullOrEmpty(contract.Name))
            return contract.Name!;
        // For example, Name null or "" with DisplayName "Office" returns "Office"; any non-empty
        // Name wins.
        return contract.DisplayName;
    }

    /// <summary>
    /// Deserializes with default System.Text.Json options; a JSON null yields null and becomes a
    /// RemoteInvocationException with -32600, the JSON-RPC invalid-request code, while content that
    /// does not fit T makes Deserialize throw JsonException instead.
    /// </summary>
    private static T ConvertToContract<T>(JsonNode node)
    {
        var contract = node.Deserialize<T>();
        if (contract is not null) return contract;
        Log.Warn("Failed to convert control channel contract.");
        throw new RemoteInvocationException("Invalid request", -32600, null);
    }

    /// <summary>
    /// Hidden from debugger variable views; assigned only in the constructor.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IControlChannelRemedyEvents _receiver;
}
