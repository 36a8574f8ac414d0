using System;

namespace GaltaNorGateway.Domain.Wcf.InvocationData
{
    /// <summary>
    /// A queue to listen on by address; TimeSpan.MaxValue waits forever.
    /// </summary>
    public class SubscribeData
    {
        public SubscribeData(string address, TimeSpan timeout)
        {
            Address = address;
            Timeout = timeout;
        }

        public string Address { get; }
        public TimeSpan Timeout { get; }
    }
}
