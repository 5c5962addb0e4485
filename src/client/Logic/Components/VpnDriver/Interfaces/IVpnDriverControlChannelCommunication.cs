using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// Adds control channel functionality to IVpnDriverCommunication. This can also
    /// serve as a work item in a queue which only needs specific methods implemented
    /// like in a consistency group wrapped around IVpnDriverCommunication.
    /// </summary>
    public interface IVpnDriverControlChannelCommunication
    {
        /// <summary>
        /// Gets whether we are connected to VPN Driver.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Event indicating the connection with the VPN Driver has changed.
        /// </summary>
        event ConnectionChangedDelegate OnConnectionChanged;

        /// <summary>
        /// Event indicating a control channel message has come in.
        /// </summary>
        event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

        /// <summary>
        /// Event indicating a control channel error has come in.
        /// </summary>
        event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        /// <summary>
        /// Sends a control channel message to VPN Driver.
        /// </summary>
        /// <param name="contract">The control channel message to send.</param>
        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
