namespace GaltaNorGatewayClient.Domain
{
    /// <summary>
    /// A received message and the address it arrived at.
    /// </summary>
    public class MsgPublishEventArgs
    {
        public MsgPublishEventArgs(string address, byte[] message)
        {
            Address = address;
            Message = message;
        }

        public string Address { get; }
        public byte[] Message { get; }
    }
}
