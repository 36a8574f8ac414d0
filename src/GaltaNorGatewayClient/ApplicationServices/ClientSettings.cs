/*
 * Immutable holder of what a gateway client is built from: a cancellation token, broker connection
 * data, and a heartbeat address and message. GatewayClientFactory.Build reads only the connection
 * data and heartbeat address; arguments are stored unchecked, the byte array by reference.
 */
using System.Threading;

namespace GaltaNorGatewayClient.ApplicationServices
{
    public class ClientSettings
    {
        public ClientSettings(CancellationToken cancellationToken,
                              ConnectionData connectionData,
                              string heartbeatAddress,
                              byte[] heartbeatMessage)
        {
            CancellationToken = cancellationToken;
            ConnectionData = connectionData;
            HeartbeatAddress = heartbeatAddress;
            HeartbeatMessage = heartbeatMessage;
        }

        public CancellationToken CancellationToken { get; }
        public ConnectionData ConnectionData { get; }
        public string HeartbeatAddress { get; }
        public byte[] HeartbeatMessage { get; }
    }
}
