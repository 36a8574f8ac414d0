/*
 * A work item that the messaging worker runs on its channel and then completes with a result or an
 * exception.
 */
using System;
using RabbitMQ.Client;

namespace WelneNex.InfrastructureServices.Mqtt.QueueJobs
{
    interface IQueueJob
    {
        void Execute(IModel channel);
        void SetResult(object result);
        void SetException(Exception error);

    }
}
