/*
 * Wraps received bytes and turns them into text with the process's default encoding, which differs
 * between platforms.
 */
using System.Text;

namespace WelneNex.InfrastructureServices.Mqtt
{
    public class BinaryInputMessage
    {
        private readonly byte[] _messageBinary;

        public BinaryInputMessage(byte[] messageBinary)
        {
            _messageBinary = messageBinary;
        }

        public override string ToString()
        {
            return Encoding.Default.GetString(_messageBinary);
        }
    }
}
