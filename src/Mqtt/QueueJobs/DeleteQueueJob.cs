/*
 * Queue job that deletes one named queue on a given channel. It exposes SetResult and SetException
 * to complete the task completion source passed in.
 */
using System;
using static WelneNex.InfrastructureServices.Messaging.AsyncMessagingClient;
using RabbitMQ.Client;
using System.Threading.Tasks;

namespace WelneNex.InfrastructureServices.Mqtt.QueueJobs
{
    class DeleteQueueJob : IQueueJob
    {

        private readonly string _queueName;
        private readonly TaskCompletionSource<object> _taskWorkDone;
        
        public DeleteQueueJob(string queueName, TaskCompletionSource<object> queueDeletionAttemptMade)
        {
            _queueName = queueName;
            _taskWorkDone = queueDeletionAttemptMade;
        }

        public void Execute(IModel channel)
        {
            // With ifUnused false and ifEmpty true, the broker deletes the queue only when it
            // holds no messages, whether or not it has consumers.
            channel.QueueDelete(_queueName, false, true);
        }

        public void SetException(Exception error)
        {
            _taskWorkDone.SetException(error);
        }

        public void SetResult(object result)
        {
            _taskWorkDone.SetResult(result);
        }
    }
}
