/*
 * Integration tests that drive MessagingTransportService, TransportServiceScope and
 * AsyncMessagingClient against a TLS broker on localhost. Info gives each service fresh connection
 * info with a new client id and, by default, the broker certificate as the only expected one.
 * NewAddress gives each test its own queue names. Received messages go into BlockingCollections
 * that Take waits on, and QueueExists checks from a separate RabbitMQ.Client connection whether a
 * queue was created or removed.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using WelneNex.InfrastructureServices.Messaging;
using WelneNex.InfrastructureServices.Security;
using Xunit;

namespace WelneNex.InfrastructureServices.Tests
{
    /// <summary>
    /// Runs against the broker that scripts/with-broker.sh starts; it sets BROKER_PORT and BROKER_CERT.
    /// </summary>
    public class MessagingTests
    {
        /// <summary>
        /// Read once, when the class is first used; a missing variable makes int.Parse throw, so
        /// every test fails in the type initializer.
        /// </summary>
        private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("BROKER_PORT"));
        private static readonly X509Certificate2 BrokerCertificate = new X509Certificate2(Environment.GetEnvironmentVariable("BROKER_CERT"));

        /// <summary>
        /// port 0 stands for BROKER_PORT, so Info() reaches the broker while Info(1) aims at port
        /// 1.
        /// </summary>
        private static MessagingConnectionInfo Info(int port = 0, X509Certificate2[] expected = null, bool passive = false)
        {
            return new MessagingConnectionInfo("localhost", port == 0 ? Port : port, Guid.NewGuid().ToString("N"),
                                               "guest", "guest", expected ?? new[] { BrokerCertificate }, passive);
        }

        private static string NewAddress() => "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// TryTake blocks up to 20 seconds; on timeout the assertion fails instead of returning
        /// null.
        /// </summary>
        private static string Take(BlockingCollection<string> received)
        {
            Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(20)), "no message arrived");
            return message;
        }

        /// <summary>
        /// TLS with only certificate chain errors accepted, so the broker's certificate need not
        /// chain to a trusted root, while a name mismatch with localhost is still refused.
        /// </summary>
        private static bool QueueExists(string queue)
        {
            var factory = new ConnectionFactory { HostName = "localhost", Port = Port };
            factory.Ssl.Enabled = true;
            factory.Ssl.ServerName = "localhost";
            factory.Ssl.AcceptablePolicyErrors = SslPolicyErrors.RemoteCertificateChainErrors;
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                try
                {
                    // A passive declare only checks for the queue; the broker answers a missing
                    // queue by closing the channel, which RabbitMQ.Client raises as
                    // OperationInterruptedException.
                    channel.QueueDeclarePassive(queue);
                    return true;
                }
                catch (OperationInterruptedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The listener and sender run on separate connections. Each message must reach only its
        /// own address's handler. The half-second pause gives a duplicate delivery time to appear
        /// before both collections are checked empty.
        /// </summary>
        [Fact]
        public void SendAndListen_DeliverDecryptedToTheHandlerOfEachAddressOnly()
        {
            string first = NewAddress(), second = NewAddress(), early = NewAddress();
            var atFirst = new BlockingCollection<string>();
            var atSecond = new BlockingCollection<string>();
            var atEarly = new BlockingCollection<string>();
            using (var listener = new MessagingTransportService(Info(), new EncryptDescryptService()))
            using (var sender = new MessagingTransportService(Info(), new EncryptDescryptService()))
            {
                listener.ListenOnMessages(first, atFirst.Add);
                listener.ListenOnMessages(second, atSecond.Add, TimeSpan.FromSeconds(20));

                sender.SendMessage(first, "to the first");
                sender.SendMessage(second, "to the second", TimeSpan.FromSeconds(20));

                Assert.Equal("to the first", Take(atFirst));
                Assert.Equal("to the second", Take(atSecond));
                Thread.Sleep(500);
                Assert.Empty(atFirst);
                Assert.Empty(atSecond);

                // The publish declares the queue, so a message sent before anyone listens is kept.
                sender.SendMessage(early, "before listening");
                listener.ListenOnMessages(early, atEarly.Add);
                Assert.Equal("before listening", Take(atEarly));
            }
        }

        [Fact]
        public void Connect_ExplicitReachesTheBrokerAndThrowsWhenItIsUnreachable()
        {
            var address = NewAddress();
            var received = new BlockingCollection<string>();
            // With AutoConnection false the test calls ExplicitConnect itself before sending.
            var options = new TransportServiceOptions { AutoConnection = false };
            using (var listener = new MessagingTransportService(Info(), new EncryptDescryptService()))
            using (var sender = new MessagingTransportService(options, Info(), new EncryptDescryptService()))
            {
                listener.ListenOnMessages(address, received.Add);
                sender.ExplicitConnect();
                sender.SendMessage(address, "explicit");
                Assert.Equal("explicit", Take(received));
            }

            // Port 1 on this machine has no broker: auto-connection keeps trying on its worker.
            using (new MessagingTransportService(Info(1), new EncryptDescryptService()))
            {
            }
            // The same options aimed at port 1 must make ExplicitConnect throw
            // BrokerUnreachableException.
            using (var unreachable = new MessagingTransportService(options, Info(1), new EncryptDescryptService()))
            {
                Assert.Throws<BrokerUnreachableException>(() => unreachable.ExplicitConnect());
            }
        }

        [Fact]
        public void CertificateCheck_RefusesABrokerWhoseThumbprintIsNotExpected()
        {
            // An empty expected list leaves no thumbprint to match, so ExplicitConnect must be
            // refused.
            using (var service = new MessagingTransportService(Info(expected: new X509Certificate2[0]), new EncryptDescryptService(), false))
            {
                Assert.Throws<BrokerUnreachableException>(() => service.ExplicitConnect());
            }
        }

        [Fact]
        public void Scope_RunsTheJobOnANewServiceAndDisposesIt()
        {
            var address = NewAddress();
            var received = new BlockingCollection<string>();
            using (var listener = new MessagingTransportService(Info(), new EncryptDescryptService()))
            {
                listener.ListenOnMessages(address, received.Add);

                // The factory receives the flag the scope supplies as auto; the listener on its
                // own connection proves the job's send arrived.
                new TransportServiceScope(auto => new MessagingTransportService(Info(), new EncryptDescryptService(), auto))
                    .DoTransportJob(t =>
                    {
                        t.ExplicitConnect();
                        t.SendMessage(address, "scoped");
                    });

                Assert.Equal("scoped", Take(received));
            }
        }

        [Fact]
        public void DeleteTopic_RemovesTheSubscribedQueueAndFailsAfterStop()
        {
            var queue = NewAddress();
            var info = Info(passive: true);
            using (var client = new AsyncMessagingClient(() => info))
            {
                client.StartWithExplicitConnect(info.ClientId);
                // The passive declare of the missing queue fails the publish, and the broker closes
                // the channel; the jobs after it still run.
                Assert.Throws<AggregateException>(() => client.Publish(new PublishData(queue, new byte[0], TimeSpan.MaxValue)));
                // The assertion that follows shows that Subscribe leaves the queue on the broker.
                client.Subscribe(new SubscribeData(queue, TimeSpan.MaxValue));
                Assert.True(QueueExists(queue));

                client.DeleteTopic(queue);

                Assert.False(QueueExists(queue));

                client.Stop();
                // DeleteTopic runs on a task so a call that never returns cannot hang the test;
                // Wait throws AggregateException only if the task faults, and returns false after
                // 20 seconds, which fails the assertion.
                var afterStop = Task.Run(() => client.DeleteTopic(queue));
                Assert.Throws<AggregateException>(() => afterStop.Wait(TimeSpan.FromSeconds(20)));
            }
        }

        [Fact]
        public void Dispose_EndsTheWorkerAndClosesItsConnection()
        {
            var address = NewAddress();
            var service = new MessagingTransportService(Info(), new EncryptDescryptService());
            service.ListenOnMessages(address, _ => { });
            Assert.True(QueueExists(address));

            service.Dispose();

            // The queue that ListenOnMessages created must be gone once Dispose returns.
            Assert.False(QueueExists(address));

            // A service built with false that never listened must also dispose without throwing.
            new MessagingTransportService(Info(), new EncryptDescryptService(), false).Dispose();
        }
    }
}
