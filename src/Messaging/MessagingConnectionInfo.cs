/*
 * Holds the immutable broker settings that the messaging client reads once per start. They include
 * the address, credentials, client id, the certificates accepted by thumbprint and whether
 * publishing declares its queue passively.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace WelneNex.InfrastructureServices.Messaging
{
    public class MessagingConnectionInfo
    {
        public MessagingConnectionInfo(string host, 
                                       int port, 
                                       string clientId, 
                                       string user, 
                                       string password, 
                                       IEnumerable<X509Certificate2> expectedCertificate = null,
                                       bool declareQueuePassiveOnPublish = false,
                                       string hearbeatAddress = null)
        {
            Host = host;
            Port = port;
            ClientId = clientId;
            ExpectedCertificates = expectedCertificate;
            // A null user or password becomes an empty string, while a null certificate list is
            // stored as null.
            User = user ?? "";
            Password = password ?? "";
            DeclareQueuePassiveOnPublish = declareQueuePassiveOnPublish;
            HearbeatAddress = hearbeatAddress;
        }

        public IEnumerable<X509Certificate2> ExpectedCertificates { get; }
        public string Host { get; }
        public int Port { get; }
        public string ClientId { get; }
        public string User { get; }
        public string Password { get; }
        public bool DeclareQueuePassiveOnPublish { get; }
        public string HearbeatAddress { get; }
    }
}
