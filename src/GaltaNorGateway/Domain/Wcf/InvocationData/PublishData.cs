using System;

namespace GaltaNorGateway.Domain.Wcf.InvocationData
{
    /// <summary>
    /// A message to publish to the queue named by the address; TimeSpan.MaxValue waits forever.
    /// </summary>
    public class PublishData
    {
        public PublishData(string address, byte[] message, TimeSpan timeout)
        {
            Address = address;
            Message = message;
            Timeout = timeout;
        }

        public string Address { get; }
        public byte[] Message { get; }
        public TimeSpan Timeout { get; }
    }
}
