/*
 * Immutable set of values for reaching one broker: client id, host, port, user, password and the
 * certificates the broker may present. The constructor stores each argument as given, without
 * checks. The certificate sequence keeps its IEnumerable, so a lazy query runs wherever it is
 * enumerated. GatewayClientFactory copies these values into MessagingConnectionInfo.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace GaltaNorGatewayClient.ApplicationServices
{
    public class ConnectionData
    {
        public ConnectionData(string clientId,
                              string host,
                              int port,
                              string user,
                              string password,
                              IEnumerable<X509Certificate2> expectedCertificates)
        {
            ClientId = clientId;
            Host = host;
            Port = port;
            User = user;
            Password = password;
            ExpectedCertificates = expectedCertificates;
        }

        public string ClientId { get; }
        public string Host { get; }
        public int Port { get; }
        public string User { get; }
        public string Password { get; }
        public IEnumerable<X509Certificate2> ExpectedCertificates { get; }
    }
}
