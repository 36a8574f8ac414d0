/*
 * Defines how a transport sends string messages to an address and listens on one, each with an
 * optional timeout, plus explicit connect and disposal.
 */
using System;

namespace VelmeVio.Infrastructure
{
    public interface ITransportService : IDisposable
    {
        void SendMessage(string address, string message);
        void SendMessage(string address, string message, TimeSpan timeout);

        void ListenOnMessages(string address, Action<string> message);
        void ListenOnMessages(string address, Action<string> message, TimeSpan timeout);

        void ExplicitConnect();
    }
}
