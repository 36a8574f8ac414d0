/*
 * Runs RabbitMQ operations for its callers on one dedicated worker thread. Publish, Subscribe and
 * DeleteTopic wrap each request as a queue job and add it to a blocking collection. They then
 * block on the job's task until the worker finishes it, fails it or the caller's timeout passes.
 * The worker owns the connection and channel, replaces them when needed and retries each job for
 * up to 16 seconds. A Start method must run first, since it reads the settings, builds the factory
 * and starts the worker; Stop cancels the worker, joins it and fails jobs still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using GaltaNorGateway.Domain.Wcf.InvocationData;
using GaltaNorGatewayClient.Domain;
using WelneNex.InfrastructureServices.Mqtt.QueueJobs;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace WelneNex.InfrastructureServices.Messaging
{
    public class AsyncMessagingClient : IMessagingClient
    {
        /// <summary>
        /// Called once per start, in Initialize; its result supplies the host, credentials, client
        /// id and the certificate list.
        /// </summary>
        private readonly Func<MessagingConnectionInfo> _connectionInfoProvider;

        private MessagingConnectionInfo _connectionInfo;

        /// <summary>
        /// Hand-off point between caller threads and the worker. Callers only add, and only the
        /// worker takes, except Stop, which drains what is left after the worker has ended.
        /// </summary>
        private BlockingCollection<IQueueJob> _operationsQueue = new BlockingCollection<IQueueJob>();
        private ConnectionFactory _amqpFactory;

        private string _clientId;

        private Thread _processingThread;
        
        /// <summary>
        /// Raised through each subscribe job's MessageReceived handler; the public event only adds
        /// and removes handlers on it.
        /// </summary>
        private event Action<MsgPublishEventArgs> _messageReceived;

        public AsyncMessagingClient(Func<MessagingConnectionInfo> connectionInfoProvider)
        {
            _connectionInfoProvider = connectionInfoProvider;
        }

        public event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived
        {
            add { _messageReceived += value; }
            remove { _messageReceived -= value; }
        }

        /// <summary>
        /// Connects lazily: the worker makes the first connection itself, so connection errors are
        /// traced and retried there and never thrown to this caller.
        /// </summary>
        public void StartWithAutoReconnecting(string clientId)
        {
            Initialize();

            TraceInfo("MESSAGING StartWithAutoReconnecting called: " + clientId);

            // Initialize has just set _clientId from the provider, so clientId is used only when
            // the provider gave null.
            if (_clientId == null)
            {
                _clientId = clientId;
            }

            StartProcessingThread();
            
            TraceInfo("MESSAGING StartWithAutoReconnecting called: " + clientId + " end");
        }

        /// <summary>
        /// Connects on the calling thread before the worker starts, so a failure to reach the
        /// broker throws here and no worker is started.
        /// </summary>
        public void StartWithExplicitConnect(string clientId)
        {
            Initialize();

            TraceInfo("MESSAGING Connect(explicit) called: " + clientId);

            if (_clientId == null)
            {
                _clientId = clientId;
            }

            StartProcessingThread(true);

            TraceInfo("MESSAGING Connect(explicit) called: " + clientId + " end");
        }        

        /// <summary>
        /// A second start throws, and a start after Stop does nothing; in both cases the connection
        /// made for it is disposed.
        /// </summary>
        private void StartProcessingThread(bool preconnection = false)
        {
            ConnectionObject co = null;

            if (preconnection)
            {                
                co = InternalConnect();
            }
            else
            {
                // An empty pair reports IsConnectRequired, so the worker connects on its first
                // pass.
                co = new ConnectionObject(null, null);
            }

            lock (_processingThreadLock)
            {
                if (_processingThread != null)
                {
                    co?.Dispose();
                    throw new ApplicationException("Already started");
                }

                if (_cts.IsCancellationRequested)
                {
                    co?.Dispose();
                    return;
                }

                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Stop cancels and joins it.
                _processingThread = new Thread(() =>
                {
                    ProcessingThreadJob(co);                    
                });

                Trace.TraceInformation("Starting AsyncMessagingClient worker...");

                _processingThread.Start();

                Trace.TraceInformation("Starting AsyncMessagingClient worker ended");
            }
        }

        /// <summary>
        /// Carries a job's target queue and the task its caller blocks on until the job is
        /// completed.
        /// </summary>
        public class QueueItem
        {
            public QueueItem(string queue)
            {
                Queue = queue;
            }

            public string Queue { get; private set; }
            public TaskCompletionSource<object> TaskCompletion { get; set; } = new TaskCompletionSource<object>();

            public override string ToString()
            {
                return GetType().Name + " - " + Queue;
            }
        }

        public class SubscribeQueueItem : QueueItem
        {
            public SubscribeQueueItem(string queue) : base(queue)
            {
            }
        }

        public class PublishQueueItem : QueueItem
        {
            public PublishQueueItem(string queue, byte[] message) : base(queue)
            {
                Message = message;
            }

            public byte[] Message { get; private set; }
        }


        /// <summary>
        /// Cancelled by Stop and never replaced, so once stopped this instance cannot be started
        /// again.
        /// </summary>
        CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Guards _processingThread so that a start and a Stop do not race on it.
        /// </summary>
        private readonly object _processingThreadLock = new object();

        public void Stop()
        {
            TraceInfo("AsyncMessagingClient.Stop called");

            // Cancelling first makes a worker that is waiting for a job throw
            // OperationCanceledException and leave its loop. A job already in its retry loop still
            // runs to the end of its retries.
            _cts.Cancel();
            // Adding a job after Stop throws instead of leaving its caller waiting for no worker.
            _operationsQueue.CompleteAdding();

            lock (_processingThreadLock)
            {
                // Taking the thread out under the lock makes a second Stop find null and skip the
                // join.
                var threadToJoin = Interlocked.Exchange(ref _processingThread, null);
                if (threadToJoin != null)
                {
                    Trace.TraceInformation("Waiting for the processing thread started");
                    // Join has no timeout, so Stop can wait out a running job's full 16-second
                    // retry window.
                    threadToJoin.Join();
                    Trace.TraceInformation("Waiting for the processing thread ended");
                }
                else
                {
                    Trace.TraceInformation("Processing thread not started");
                }

                // Jobs still queued when the worker ended fail instead of blocking their callers.
                while (_operationsQueue.TryTake(out var job))
                {
                    job.SetException(new OperationCanceledException("Stopped"));
                }
            }

            TraceInfo("AsyncMessagingClient.Stop ended");
        }

        /// <summary>
        /// Blocks until the worker finishes the job or the timeout passes; TimeSpan.MaxValue waits
        /// without limit. A timeout returns normally, while a failed job surfaces as an
        /// AggregateException from Wait. A Start method must have run first, because this reads
        /// _connectionInfo.
        /// </summary>
        public void Publish(PublishData data)
        {
            TraceInfo("Publishing to " + data.Address);

            var i = new PublishQueueItem(data.Address, data.Message);
            _operationsQueue.Add(new PublishQueueJob(i, _connectionInfo.DeclareQueuePassiveOnPublish));

            Trace.TraceInformation("Publishing - waiting ..");

            if (data.Timeout == TimeSpan.MaxValue)
            {
                i.TaskCompletion.Task.Wait();
            }
            else
            {
                i.TaskCompletion.Task.Wait(data.Timeout);
            }

            Trace.TraceInformation("Publishing - wait done");
        }

        public void DeleteTopic(string topic)
        {
            var tc = new TaskCompletionSource<object>();
            _operationsQueue.Add(new DeleteQueueJob(topic, tc));
            // Waits with no timeout, so this blocks until the worker has handled the job or Stop has
            // failed it.
            tc.Task.Wait();
        }

        /// <summary>
        /// Waits the same way as Publish. Received messages reach the handlers attached to
        /// OnMessagingMsgPublishReceived when each message arrives, not the ones attached at the
        /// time of this call.
        /// </summary>
        public void Subscribe(SubscribeData data)
        {
            TraceInfo("Subscribing " + data.Address);

            var i = new SubscribeQueueItem(data.Address);

            var j = new SubscribeQueueJob(i);
            j.MessageReceived += msgPublishEventArgs => { _messageReceived?.Invoke(msgPublishEventArgs); };

            _operationsQueue.Add(j);

            if (data.Timeout == TimeSpan.MaxValue)
            {
                i.TaskCompletion.Task.Wait();
            }
            else
            {
                i.TaskCompletion.Task.Wait(data.Timeout);
            }
        }

        /// <summary>
        /// Runs on every start. It reads the settings once, starts an alive trace and builds the
        /// factory the worker connects with; the provider's client id replaces any earlier one.
        /// </summary>
        private void Initialize()
        {
            var ci = _connectionInfoProvider();

            _clientId = ci.ClientId;
            _connectionInfo = ci;

            // Writes an alive trace about once a second until _cts is cancelled. It sleeps in 200
            // ms steps until a stopwatch shows a full second has passed.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    while (!_cts.IsCancellationRequested)
                    {
                        var sw = new Stopwatch();

                        sw.Start();
                        while (sw.Elapsed.TotalSeconds < 1.0)
                        {
                            Thread.Sleep(200);
                        }

                        Trace.TraceInformation($"Alive at: {DateTime.UtcNow}");
                    }
                }
                catch (TaskCanceledException)
                {
                }
            });

            var factory = new ConnectionFactory()
            {
                HostName = ci.Host,
                Port = ci.Port,
                UserName = ci.User,
                Password = ci.Password
            };

            // The callback decides which server certificates are accepted; TLS is on for every
            // connection made by this factory.
            factory.Ssl.CertificateValidationCallback += ValidateRemoteCertificate;
            factory.Ssl.Enabled = true;

            factory.RequestedHeartbeat = DefaultHeartbeatSec;
            // With automatic recovery, the client library reopens a dropped connection and its
            // channel. The worker replaces the pair only when IsConnectRequired says so.
            factory.AutomaticRecoveryEnabled = true;

            Trace.TraceInformation($"factory.RequestedHeartbeat={factory.RequestedHeartbeat}");
            Trace.TraceInformation($"factory.AutomaticRecoveryEnabled={factory.AutomaticRecoveryEnabled}");
            Trace.TraceInformation($"factory.TopologyRecoveryEnabled={factory.TopologyRecoveryEnabled}");

            Trace.TraceInformation($"_connectionInfo.DeclareQueuePassiveOnPublish={_connectionInfo.DeclareQueuePassiveOnPublish}");

            // Client properties are sent to the broker when the connection opens and describe this
            // process and its user; null domain or user names become empty strings.
            factory.ClientProperties["UserDomainName"] = Environment.UserDomainName ?? "";
            factory.ClientProperties["UserName"] = Environment.UserName ?? "";
            factory.ClientProperties["UserInteractive"] = Environment.UserInteractive.ToString();
            factory.ClientProperties["OSVersion"] = Environment.OSVersion.ToString();
            factory.ClientProperties["MachineName"] = Environment.MachineName;
            factory.ClientProperties["EndPointVersion"] = "2.2";

            var currentProcess = Process.GetCurrentProcess();
            factory.ClientProperties["StartTimeUtc"] = currentProcess.StartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
            factory.ClientProperties["Id"] = currentProcess.Id;
            factory.ClientProperties["SessionId"] = currentProcess.SessionId;
            factory.ClientProperties["EntryAssembly"] = Assembly.GetEntryAssembly().FullName;

            _amqpFactory = factory;
        }

        /// <summary>
        /// Outermost guard for the worker thread: whatever ends the loop, cancellation or an
        /// unexpected error, is traced, so the thread ends without an unhandled exception.
        /// </summary>
        private void ProcessingThreadJob(object state)
        {            
            try
            {
                ProcessingThreadJobImpl(state);
            }
            catch (OperationCanceledException e)
            {
                Trace.TraceError(e.ToString());
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// Heartbeat interval requested from the broker, in seconds.
        /// </summary>
        const int DefaultHeartbeatSec = 15;

        /// <summary>
        /// The outer loop survives errors. An error while connecting or between jobs is traced, the
        /// loop pauses 200 ms, reconnects if needed and resumes taking jobs. Only
        /// OperationCanceledException leaves it; the finally then disposes the last connection,
        /// including one made by StartWithExplicitConnect.
        /// </summary>
        private void ProcessingThreadJobImpl(object state)
        {
            var connectionObject = (ConnectionObject) state;

            try
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    try
                    {
                        if (connectionObject.IsConnectRequired)
                        {
                            connectionObject.Dispose();
                            connectionObject = InternalConnect();
                        }

                        // Blocks until a job arrives, and throws OperationCanceledException once
                        // _cts is cancelled.
                        foreach (var job in _operationsQueue.GetConsumingEnumerable(_cts.Token))
                        {
                            Trace.TraceInformation($"Messaging processing: {job}");

                            var jobDone = false;
                            Exception ex = null;
                            var timeout = new Stopwatch();

                            timeout.Start();
                            var step = 0;

                            // Retries one job until it succeeds or 16 seconds have passed. The
                            // first attempt runs at once and each later one after a 100 ms pause,
                            // so a job that keeps failing gets at most about 160 attempts. A
                            // connection that needs replacing is replaced inside the attempt, so
                            // connect errors count as failed attempts too.
                            do
                            {
                                if (step > 0)
                                {
                                    Thread.Sleep(100);
                                }
                                step++;

                                try
                                {
                                    if (connectionObject.IsConnectRequired)
                                    {
                                        connectionObject.Dispose();
                                        connectionObject = InternalConnect();
                                    }
                                    job.Execute(connectionObject.Channel);
                                    jobDone = true;
                                    ex = null;
                                }
                                catch (Exception e)
                                {
                                    // A TaskCanceledException is not retried: it leaves the retry
                                    // loop and, being an OperationCanceledException, ends the
                                    // worker through the outer catch.
                                    if (e is TaskCanceledException)
                                    {
                                        throw;    
                                    }
                                    Trace.TraceError(e.ToString());
                                    ex = e;
                                }

                                if (jobDone)
                                    break;

                            } while (timeout.Elapsed.TotalSeconds < 16.0);

                            if (ex == null && !jobDone)
                            {
                                ex = new TimeoutException("Failed to perform operation");
                            }

                            // A job that completes its retry loop gets one outcome: a null result,
                            // or the exception from the last failed attempt.
                            if (ex == null)
                            {
                                job.SetResult(null);
                            }
                            else
                            {
                                job.SetException(ex);
                            }
                        }
                    }                    
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        Trace.TraceError("ProcessingThreadJob: " + e.ToString());
                        Thread.Sleep(200);
                    }
                }
            }
            finally
            {
                connectionObject?.Dispose();
            }            
        }

        /// <summary>
        /// Opens a connection and one channel on it and returns them as a pair the caller owns. If
        /// anything throws, the finally disposes whatever was already created; on success the
        /// locals are nulled first, so the finally disposes nothing.
        /// </summary>
        private ConnectionObject InternalConnect()
        {
            IConnection connection = null;
            IModel channel = null;

            try
            {
                connection = _amqpFactory.CreateConnection();
                Trace.TraceInformation("AMQP connection created");

                channel = connection.CreateModel();
                Trace.TraceInformation("AMQP channel created");

                // Shutdown and blocking events are only traced. Reconnection is decided by
                // IsConnectRequired and by the library's recovery.
                channel.ModelShutdown += (c, e) =>
                {
                    Trace.TraceInformation("AMQP ModelShutdown");
                };

                connection.ConnectionShutdown += (c, e) =>
                {
                    Trace.TraceInformation("AMQP ConnectionShutdown");
                };

                connection.ConnectionBlocked += (c, e) =>
                {
                    Trace.TraceInformation("AMQP ConnectionBlocked");
                };

                connection.ConnectionUnblocked += (c, e) =>
                {
                    Trace.TraceInformation("AMQP ConnectionUnblocked");
                };

                var connectionToReturn = Interlocked.Exchange(ref connection, null);
                var channelToReturn = Interlocked.Exchange(ref channel, null);

                return new ConnectionObject(connectionToReturn, channelToReturn);
            }
            finally
            {
                channel?.Dispose();
                connection?.Dispose();
            }            
        }

        /// <summary>
        /// Accepts a certificate in three cases, checked in order: no policy errors at all; a name
        /// mismatch alone, when the certificate's DNS name equals the configured host; or a
        /// thumbprint that matches one of ExpectedCertificates. A certificate with chain errors,
        /// for example, passes only through the thumbprint list.
        /// </summary>
        bool ValidateRemoteCertificate(object sender, 
                                       X509Certificate certificate, 
                                       X509Chain chain, 
                                       SslPolicyErrors sslPolicyErrors)
        {
            TraceInfo($"ValidateRemoteCertificate sslPolicyErrors: {sslPolicyErrors}");

            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (certificate is X509Certificate2 c1 && sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                // The string comparison is ordinal and case-sensitive, so the configured host must
                // match the certificate's name exactly.
                if (_connectionInfo.Host == c1.GetNameInfo(X509NameType.DnsName, false))
                {
                    return true;
                }
            }

            if (!(certificate is X509Certificate2 c2))
            {
                return false;
            }

            TraceInfo("ValidateRemoteCertificate Thumbprint: " + c2.Thumbprint);

            var r = _connectionInfo.ExpectedCertificates.Any(c => c != null && c.Thumbprint == c2.Thumbprint);

            if (!r)
            {
                var expectedThumbprints = string.Join(",", _connectionInfo.ExpectedCertificates.Where(c => c != null).Select(c => c.Thumbprint).ToArray());
                Trace.TraceError("Unexpected thumbprint: " + c2.Thumbprint + ", available are: " + expectedThumbprints);
            }

            return r;
        }

        /// <summary>
        /// Prefixes the broker host; before Initialize the prefix is empty brackets.
        /// </summary>
        private void TraceInfo(string trace)
        {
            Trace.TraceInformation("[" + _connectionInfo?.Host + "] " + trace);
        }

        /// <summary>
        /// Owns one connection and its channel together. Disposing releases both, and the object
        /// then reports IsConnectRequired.
        /// </summary>
        private class ConnectionObject : IDisposable
        {
            private IConnection _connection;
            private IModel _channel;

            public ConnectionObject(IConnection connection, IModel channel)
            {
                // Both must be null (not yet connected) or both set.
                if ((connection == null) ^ (channel == null))
                {
                    throw new ArgumentException("Conneciton and channel must be at the same time both null or non-null");
                }

                _connection = connection;
                _channel = channel;
            }

            public IConnection Connection => _connection;
            public IModel Channel => _channel;

            // Also true when the broker has closed the channel for a channel error and the connection
            // stays open: automatic recovery restores a channel only with its connection.
            public bool IsConnectRequired => Connection == null || (Channel.IsClosed && Connection.IsOpen);

            /// <summary>
            /// Exchanging the fields out makes a repeated Dispose a no-op; the channel is closed
            /// before its connection.
            /// </summary>
            public void Dispose()
            {
                var channelToClose = Interlocked.Exchange(ref _channel, null);
                var connectionToClose = Interlocked.Exchange(ref _connection, null);

                channelToClose?.Dispose();
                connectionToClose?.Dispose();
            }
        }

        /// <summary>
        /// Stops the worker in the same way as Stop.
        /// </summary>
        public void Dispose()
        {
            TraceInfo("AsyncMessagingClient.Dispose");
            Stop();
        }
    }
}
