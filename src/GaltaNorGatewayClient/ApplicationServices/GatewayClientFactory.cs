/*
 * Turns ClientSettings into an IMessagingClient. Build copies the connection data and the
 * heartbeat address into one MessagingConnectionInfo, then gives AsyncMessagingClient a function
 * returning it. The info is built once per Build call, so every call of that function yields the
 * same object.
 */
using GaltaNorGatewayClient.Domain;
using WelneNex.InfrastructureServices.Messaging;

namespace GaltaNorGatewayClient.ApplicationServices
{
    /// <summary>
    /// Builds the AMQP client whose provider gives the connection info made from the settings.
    /// </summary>
    public class GatewayClientFactory
    {
        public IMessagingClient Build(ClientSettings settings)
        {
            var c = settings.ConnectionData;
            // hearbeatAddress is passed by name, so the passive flag, which the tests give as the
            // seventh argument, keeps its default value.
            var connectionInfo = new MessagingConnectionInfo(c.Host,
                                                             c.Port,
                                                             c.ClientId,
                                                             c.User,
                                                             c.Password,
                                                             c.ExpectedCertificates,
                                                             hearbeatAddress: settings.HeartbeatAddress);
            return new AsyncMessagingClient(() => connectionInfo);
        }
    }
}
