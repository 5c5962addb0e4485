/*
 * Snapshot of a gateway relay, converted from contract entries into GatewayUpdate objects.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayConfigRelay
{
    public List<GatewayUpdate> Gateways { get; }

    public GatewayConfigRelay(IEnumerable<GatewayUpdateContract> gateways)
    {
        // ToList builds the list once, so later changes to the source sequence do not alter
        // Gateways.
        Gateways = gateways.Select(gateway => new GatewayUpdate
        {
            Name = gateway.Name,
            Hostname = gateway.Hostname,
            Weight = gateway.Weight
        }).ToList();
    }

    public override string ToString() => $"[GatewayConfigRelay: Gateways [{string.Join(", ", Gateways)}]]";
}
