using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
{
    /// <summary>
    /// Carries the new sites and tunnel addresses; VpnDriverLogic drops it while suspended or not
    /// connected.
    /// </summary>
    event SiteStatusChangedDelegate OnSiteStatusChanged;

    event ErrorDelegate OnError;
    /// <summary>
    /// Reports seconds idle; VpnDriverLogic forwards it unless the session is suspended.
    /// </summary>
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;

    /// <summary>
    /// Driver is not in sync with gateway config
    /// If true, the logic will force Process everytime, until driver is back in sync
    /// </summary>
    bool OutOfSync { get; }

    /// <summary>
    /// Used for better logs
    /// </summary>
    string DriverName { get; }

    /// <summary>
    /// Call driver to connect to gateway
    /// </summary>
    void Connect();

    /// <summary>
    /// Tell driver to stop any ongoing connection
    /// </summary>
    void Close();

    /// <summary>
    /// Tells driver to not consume the CPU until told otherwise.
    /// </summary>
    void UnDeploy();

    /// <summary>
    /// Called when the SiteConfig was updated by a login action.
    /// </summary>
    /// <param name="siteConfig"></param>
    void SynchronizeSiteConfig(SiteConfig siteConfig);

    /// <summary>
    /// Sets the log level
    /// </summary>
    /// <param name="logLevel">Log level</param>
    void SetLogLevel(LogLevel logLevel);

    /// <summary>
    /// Called when a gateway has disconnected for some reason e.g. 
    /// a) appliance is down
    /// b) managementCommunicationException
    /// </summary>
    /// <param name="disconnectedSites">the sites for which the disconnection happened</param>
    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    /// <summary>
    /// Default interface body, so drivers that do not override it log nothing extra.
    /// </summary>
    public void LogExtraInfo()
    {
        // Default to not implemented
    }
}
