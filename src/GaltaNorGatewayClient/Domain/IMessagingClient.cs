using System;
using GaltaNorGateway.Domain.Wcf.InvocationData;

namespace GaltaNorGatewayClient.Domain
{
    /// <summary>
    /// Publishes and subscribes by address on a broker connection.
    /// </summary>
    public interface IMessagingClient : IDisposable
    {
        event Action<MsgPublishEventArgs> OnMessagingMsgPublishReceived;

        void StartWithAutoReconnecting(string clientId);
        void StartWithExplicitConnect(string clientId);

        void Publish(PublishData data);
        void Subscribe(SubscribeData data);
    }
}
