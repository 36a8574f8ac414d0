using System;
using System.Collections.Generic;
using static WelneNex.InfrastructureServices.Messaging.AsyncMessagingClient;
using RabbitMQ.Client;

namespace WelneNex.InfrastructureServices.Mqtt.QueueJobs
{
    /// <summary>
    /// Declares the item's queue, then runs AfterQueueCreated. Results and errors go to the item's
    /// completion source.
    /// </summary>
    public class NewQueueBasedJob<T> : IQueueJob where T : QueueItem
    {
        protected readonly T _item;
        private readonly Func<IModel, QueueDeclareOk> _declareQueue;
       
       
        public NewQueueBasedJob(T item, bool queueDeclarePassive)
        {
            _item = item;
            var declareArgs = new Dictionary<string, object>();
            // Messages left unconsumed in the queue expire after 10000 ms, which is 10 s.
            declareArgs["x-message-ttl"] = 10000;

            // A passive declare only checks that the queue exists and fails if it does not; it
            // creates nothing and ignores the TTL argument.
            if (queueDeclarePassive)
            {
                _declareQueue = channel => channel.QueueDeclarePassive(_item.Queue);
            }
            else
            {
                // Non-durable, non-exclusive and auto-delete: the broker drops the queue once its
                // last consumer is gone.
                _declareQueue =
                    channel => channel.QueueDeclare(_item.Queue, false, false, true,
                        declareArgs);
                    // HINT: The queue argument x-message-ttl seems not to affect the topic binding
                    // while working with a redundant private queue, so we can keep the time-to-live here.
                    // Be careful with assumptions while using load-balance based queues.
            }

        }

        public virtual void Execute(IModel channel)
        {
            _declareQueue(channel);

            AfterQueueCreated(channel);
        }

        public void SetResult(object result)
        {
            _item.TaskCompletion.SetResult(result);
        }
         
        public void SetException(Exception error)
        {
            _item.TaskCompletion.SetException(error);
        }

        protected virtual void AfterQueueCreated(IModel channel)
        {
            
        }
    }
}
