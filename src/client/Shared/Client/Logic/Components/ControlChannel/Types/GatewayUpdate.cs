/*
 * One relayed gateway's name, hostname and weight, settable only during object initialisation.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayUpdate
{
    public string Name { get; init; }
    public string Hostname { get; init; }
    public int Weight { get; init; }

    public override string ToString() => $"[GatewayUpdate: Name '{Name}', Hostname '{Hostname}', Weight {Weight}]";
}
