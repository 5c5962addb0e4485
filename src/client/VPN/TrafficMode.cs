/*
 * Traffic routing modes, with None as the zero default value.
 */
namespace Shared.Client.Vpn
{
    public enum TrafficMode
    {
        None,
        Direct,
        Relay,
        DirectNatTraversal
    }
}
