using Shared.Base.Stream.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Opens a new text message connection to the VPN driver.
    /// </summary>
    public interface ITextCommunicationFactory
    {
        /// <summary>
        /// Connects to the VPN driver; throws when that fails.
        /// </summary>
        ITextMessageCommunication Create();
    }
}
