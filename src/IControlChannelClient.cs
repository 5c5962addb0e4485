/*
 * Declares the control channel client contract: a connection state, a closed delegate, login and
 * token update requests, and a report of unreachable sites.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public enum Connection
{
    Disconnected,
    Connected
}

public delegate void ControlChannelClosedDelegate();

public interface IControlChannelClient : IDisposable
{
    public Connection Connection { get; }

    /// <summary>
    /// Login and token update take the same three tokens and return a handler for collecting the
    /// result later.
    /// </summary>
    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    void BeginSendUnreachableSites(IEnumerable<string> siteNames);
}
