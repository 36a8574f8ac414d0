/*
 * Sends every argument after the first as a message to the queue named by the first argument, and
 * prints each one as it arrives through a second connection. Both services share one connection
 * info for localhost built from BROKER_PORT and BROKER_CERT. The listener subscribes before the
 * sender publishes. A countdown with one count per message lets Main wait up to 20 seconds before
 * both services are disposed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WelneNex.InfrastructureServices;
using WelneNex.InfrastructureServices.Messaging;
using WelneNex.InfrastructureServices.Security;

namespace Example
{
    /// <summary>
    /// Listens on an address with one service, sends the messages with another and prints what
    /// arrives. Usage: Example address message... (BROKER_PORT and BROKER_CERT name the broker).
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var info = new MessagingConnectionInfo("localhost",
                                                   int.Parse(Environment.GetEnvironmentVariable("BROKER_PORT")),
                                                   "example",
                                                   "guest",
                                                   "guest",
                                                   new[] { new X509Certificate2(Environment.GetEnvironmentVariable("BROKER_CERT")) });
            // Example: "Example q a b" sets the count to 2. With no arguments the count would be
            // -1, which CountdownEvent rejects. Arrivals beyond the count make Signal throw
            // InvalidOperationException.
            var received = new CountdownEvent(args.Length - 1);

            using (var listener = new MessagingTransportService(info, new EncryptDescryptService()))
            using (var sender = new MessagingTransportService(info, new EncryptDescryptService()))
            {
                listener.ListenOnMessages(args[0], message =>
                {
                    Console.WriteLine("Received: " + message);
                    received.Signal();
                });

                for (var i = 1; i < args.Length; i++)
                {
                    sender.SendMessage(args[0], args[i]);
                }

                // Wait returns false when the 20 seconds run out, and Main disposes both services
                // either way.
                received.Wait(TimeSpan.FromSeconds(20));
            }
        }
    }
}
