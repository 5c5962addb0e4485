using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// Factory for creating gateway logic objects which contain the session specific
    /// details of running a gateway in the process of running the agent.
    /// </summary>
    public interface IGatewayLogicFactory
    {
        /// <summary>
        /// Create a new gateway logic object (e.g. start running a gateway).
        /// </summary>
        /// <param name="siteId">The unique id of the site to which this gateway connects.</param>
        /// <param name="gatewayId">The unique id of the gateway.</param>
        /// <param name="debugName">Gateway name for debugging purpose.</param>
        /// <param name="clientAppSource">Specifies the source of this launch.</param>
        /// <returns>The created gateway logic object, null if the gateway specified by
        /// the name is not configured.</returns>
        IGatewayLogic CreateGatewayLogic(string siteId, string gatewayId, string debugName,
                                         ClientAppSource clientAppSource);

        /// <summary>
        /// Get the number of gateways configured for this site.
        /// </summary>
        /// <param name="siteId">Unique identifier of the site.</param>
        /// <returns>The number of gateways configured for the specified site.</returns>
        int GetNumberOfGateways(string siteId);
    }
}
