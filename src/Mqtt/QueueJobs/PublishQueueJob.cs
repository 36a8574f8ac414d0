/*
 * Queue job that declares the item's queue, passively or not as the constructor flag chooses, and
 * then publishes the item's message to it.
 */
using System.Diagnostics;
using static WelneNex.InfrastructureServices.Messaging.AsyncMessagingClient;
using RabbitMQ.Client;

namespace WelneNex.InfrastructureServices.Mqtt.QueueJobs
{
    class PublishQueueJob : NewQueueBasedJob<PublishQueueItem>
    {

        public PublishQueueJob(PublishQueueItem item, bool declareQueuePassiveOnPublish) : base(item, declareQueuePassiveOnPublish)
        {
        }

        public override void Execute(IModel channel)
        {
            base.Execute(channel);

            Trace.TraceInformation("PublishQueueJob - BasicPublish ...");
            // An empty exchange name is the default exchange, which routes by queue name, so the
            // message goes straight to _item.Queue.
            channel.BasicPublish("", _item.Queue, null, _item.Message);

            Trace.TraceInformation("PublishQueueJob - BasicPublish done");

        }

        protected override void AfterQueueCreated(IModel channel)
        {
        }
    }
}
