/*
 * Connects a gateway messaging client to per-address string handlers, encrypting outgoing text and
 * decrypting incoming payloads with the supplied encryption service. Construction builds the
 * client and hooks its publish-received event. When auto connection is on it also starts the
 * client; otherwise ExplicitConnect has to be called. ListenOnMessages records a handler for an
 * address and then subscribes, and the received event looks that handler up and runs it on its own
 * thread. The subscription map is shared by those paths and guarded by one lock, and Dispose
 * cancels the client's token, disposes the client and drops all handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using VelmeVio.Infrastructure;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using GaltaNorGatewayClient.ApplicationServices;
using GaltaNorGatewayClient.Domain;
using WelneNex.InfrastructureServices.Messaging;
using WelneNex.InfrastructureServices.Security;

namespace WelneNex.InfrastructureServices
{
    public class MessagingTransportService : ITransportService, IDisposable
    {
        /// <summary>
        /// Delegate shape for creating an instance from connection info alone.
        /// </summary>
        public delegate MessagingTransportService MessagingTransportServiceSimpleFactory(MessagingConnectionInfo connectionInfo);


        private readonly IMessagingClient _client;

        private readonly EncryptDescryptService _encryptDescryptService;

        /// <summary>
        /// Maps an address to its one handler, so a later ListenOnMessages for the same address
        /// replaces the earlier handler. It is not readonly because Dispose swaps in an empty map.
        /// </summary>
        private Dictionary<string, Action<string>> _subscriptions = new Dictionary<string, Action<string>>();

        /// <summary>
        /// Guards lookups and updates of _subscriptions between listener registration and the
        /// client's receive event.
        /// </summary>
        private readonly object _lock = new object();

        private readonly MessagingConnectionInfo _connectionInfo;

        /// <summary>
        /// Connects automatically by passing true for autoConnection.
        /// </summary>
        public MessagingTransportService(MessagingConnectionInfo connectionInfo, EncryptDescryptService encryptDescryptService) : this(connectionInfo, encryptDescryptService,true)
        {
        }

        /// <summary>
        /// Takes the auto-connect choice from the options object instead.
        /// </summary>
        public MessagingTransportService(TransportServiceOptions serviceOptions, MessagingConnectionInfo connectionInfo, EncryptDescryptService encryptDescryptService) : this(connectionInfo, encryptDescryptService, serviceOptions.AutoConnection)
        {
        }

        /// <summary>
        /// Field initializers run before any constructor body, so this token already exists when
        /// the client settings capture it below.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public MessagingTransportService(MessagingConnectionInfo connectionInfo, EncryptDescryptService encryptDescryptService, bool autoConnection )
        {
            Trace.TraceInformation("MessagingTransportService.ctor()");

            _connectionInfo = connectionInfo;
            _encryptDescryptService = encryptDescryptService;
            _client = new GatewayClientFactory().Build(new ClientSettings(
                _cancellationTokenSource.Token,
                new ConnectionData(
                    connectionInfo.ClientId,
                    connectionInfo.Host,
                    connectionInfo.Port,
                    connectionInfo.User,
                    connectionInfo.Password,
                    connectionInfo.ExpectedCertificates),
                connectionInfo.HearbeatAddress,
                Encoding.UTF8.GetBytes("Heartbeat")));

            // Attached before the client is started, so the receive handler is in place from the
            // first connection.
            _client.OnMessagingMsgPublishReceived += _client_OnMessagingMsgPublishReceived;

            if (autoConnection)
            {
                _client.StartWithAutoReconnecting(connectionInfo.ClientId);
            }

            Trace.TraceInformation("MessagingTransportService.ctor() done");
        }

        /// <summary>
        /// Needed when the instance was built with autoConnection false, since construction then
        /// does not start the client.
        /// </summary>
        public void ExplicitConnect()
        {
            _client.StartWithExplicitConnect(_connectionInfo.ClientId);
        }

        public void ListenOnMessages(string address, Action<string> messageAction, TimeSpan timeout)
        {
            ListenOnMessagesInternal(address, messageAction, timeout);
        }

        public void ListenOnMessages(string address, Action<string> messageAction)
        {
            // Without a timeout, TimeSpan.MaxValue is passed on to the subscribe call.
            ListenOnMessagesInternal(address, messageAction, TimeSpan.MaxValue);
        }

        public void SendMessage(string address, string message, TimeSpan timeout)
        {
            SendMessageInternal(address, message, timeout);
        }

        public void SendMessage(string address, string message)
        {
            // Without a timeout, TimeSpan.MaxValue is passed on to the publish call.
            SendMessageInternal(address, message, TimeSpan.MaxValue);
        }


        private void _client_OnMessagingMsgPublishReceived(MsgPublishEventArgs e)
        {
            Action<string> handler = null;
            var traceId = Guid.NewGuid().ToString("N");
            Trace.TraceInformation("[" + traceId + "] Received message at: " + e.Address);
           
            // Only the lookup runs under the lock. The handler runs outside it, so a slow handler
            // doesn't block registration or other deliveries.
            lock (_lock)
            {
                if (_subscriptions.ContainsKey(e.Address))
                {
                    handler = _subscriptions[e.Address];
                }
            }

            if (handler != null)
            {
                // Each message gets a new thread, so handlers for different messages can run
                // concurrently and in no fixed order. Decryption also happens on this thread.
                var handlerThread = new Thread(() =>
                {
                    try
                    {
                        Trace.TraceInformation("[" + traceId + "] Messaging transport started");
                        var messageText = _encryptDescryptService.DecryptText(e.Message);
                        Trace.TraceInformation("[" + traceId + "] invoke started");
                        handler.Invoke(messageText);
                        Trace.TraceInformation("[" + traceId + "] invoke end");

                    }
                    catch (Exception exception)
                    {
                        // Decryption or handler failures are only traced under the message's trace
                        // id and never propagate back to the client.
                        Trace.TraceError("[" + traceId + "] " + exception);
                    }
                });


                Trace.TraceInformation("Starting transport thread...");
                handlerThread.Start();
                Trace.TraceInformation("Starting transport thread end");
            }
            else
            {
                Trace.TraceInformation("[" + traceId + "] Handler not found");
            }
        }

        #region IDisposable implementation


        public void Dispose()
        {
            Trace.TraceInformation("MqttTransportService.Dispose()");
            // The token is cancelled before the client that holds it is disposed.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
            _client?.Dispose();
            _subscriptions = new Dictionary<string, Action<string>>(); // We decouple back Handlers, the event handling of this transport is now complete
        }

        #endregion

        private void SendMessageInternal(string address, string message, TimeSpan timeout)
        {
            var traceId = Guid.NewGuid().ToString("N");

            // The text is encrypted to bytes before publishing. The trace id only tags the
            // completion log line.
            _client.Publish(new PublishData(
                address,
                _encryptDescryptService.EncryptText(message),
                timeout));
            Trace.TraceInformation(traceId + "-CS:Sending done");
        }

        private void ListenOnMessagesInternal(string address, Action<string> messageAction, TimeSpan timeout)
        {
            var traceId = Guid.NewGuid().ToString("N");

            // The lock is held across Subscribe, so incoming-message lookups wait until
            // registration finishes or is rolled back.
            lock (_lock)
            {
                Trace.TraceInformation(traceId + "-CS:Listening to: '" + address + "'");
                _subscriptions.TryGetValue(address, out var previousAction);
                // The handler is stored before subscribing, so messages arriving as soon as the
                // subscription is live find it.
                _subscriptions[address] = messageAction;
                try
                {

                    _client.Subscribe(new SubscribeData(address, timeout));

                }
                catch (Exception)
                {
                    // Rollback on failure: if address "a" had handler h1 and this call passed h2,
                    // a failing Subscribe leaves "a" mapped to h1 again. With no prior handler the
                    // entry is removed, and in both cases the exception is rethrown.
                    if (previousAction != null)
                    {
                        _subscriptions[address] = previousAction;
                    }
                    else
                    {
                        _subscriptions.Remove(address);
                    }
                    throw;
                }
                Trace.TraceInformation(traceId + "-CS:Listening done");
            }
        }

    }
}
