/*
 * Queue job that declares the item's queue non-passively and then attaches a consumer. Each
 * delivery is raised through MessageReceived as MsgPublishEventArgs carrying the routing key and
 * body.
 */
using System;
using System.Diagnostics;
using GaltaNorGatewayClient.Domain;
using static WelneNex.InfrastructureServices.Messaging.AsyncMessagingClient;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace WelneNex.InfrastructureServices.Mqtt.QueueJobs
{
    class SubscribeQueueJob : NewQueueBasedJob<SubscribeQueueItem>
    {
        public event Action<MsgPublishEventArgs> MessageReceived;

        public SubscribeQueueJob(SubscribeQueueItem item) : base(item, false)
        {
        }
       
        protected override void AfterQueueCreated(IModel channel)
        {
            var consumer = new EventingBasicConsumer(channel);

            consumer.ConsumerCancelled += (_, arg) => { Trace.TraceInformation($"AMQP ConsumerCancelled {arg.ConsumerTag}"); };

            consumer.Received += (model, ea) =>
            {
                try
                {
                    // Exceptions from MessageReceived subscribers are traced with the routing key
                    // and swallowed, so one failing handler doesn't break the consumer.
                    MessageReceived?.Invoke(new MsgPublishEventArgs(ea.RoutingKey, ea.Body));
                }
                catch (Exception ex)
                {
                    Trace.TraceError($"{ea.RoutingKey}: {ex}");
                }

            };
            // autoAck is true, so the broker treats each delivery as acknowledged once it is sent,
            // whatever the handler does.
            channel.BasicConsume(_item.Queue, true, consumer);
        }
    }
}
