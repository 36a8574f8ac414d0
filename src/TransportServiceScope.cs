/*
 * Creates a transport service through the injected factory, always passing false, runs one job on
 * it and then disposes it.
 */
using System;
using VelmeVio.Infrastructure;

namespace WelneNex.InfrastructureServices
{
    public class TransportServiceScope
    {
        private readonly Func<bool, ITransportService> _messagingTransportServiceFactory;

        public TransportServiceScope(Func<bool, ITransportService> messagingTransportServiceFactory)
        {
            _messagingTransportServiceFactory = messagingTransportServiceFactory;
        }

        public void DoTransportJob(Action<ITransportService> transportServiceJob)
        {
            // The using block disposes the service even if the job throws.
            using (var transportService = _messagingTransportServiceFactory(false))
            {
                transportServiceJob(transportService);
            }
        }
    }
}
