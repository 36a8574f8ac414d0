/*
 * Holds outgoing text and converts it to bytes with the process's default encoding; ToString
 * returns the text unchanged.
 */
using System.Text;

namespace WelneNex.InfrastructureServices.Mqtt
{
    public class BinaryOutputMessage
    {
        private readonly string _message;

        public BinaryOutputMessage(string message)
        {
            _message = message;
        }

        public byte[] ToBinary()
        {
            return Encoding.Default.GetBytes(_message);
        }

        public override string ToString()
        {
            return _message;
        }
   
    }
}
