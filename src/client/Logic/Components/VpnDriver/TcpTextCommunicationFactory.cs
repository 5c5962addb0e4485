using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Connects to the VPN driver service on its TCP address: newline-delimited JSON-RPC.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly IPEndPoint _address;

        public TcpTextCommunicationFactory(IPEndPoint address)
        {
            _address = address;
        }

        public ITextMessageCommunication Create()
        {
            Log.Debug($"Connecting to the VPN driver at '{_address}'.");
            var communication = new SocketCommunication(new Socket(_address.AddressFamily, SocketType.Stream, ProtocolType.Tcp), null, "VpnDriver");
            try
            {
                communication.Connect(_address);
            }
            catch
            {
                communication.Dispose();
                throw;
            }

            return new TextLineStreamToMessageCommunication(communication);
        }
    }
}
