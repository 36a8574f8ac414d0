/*
 * Checks three round trips that need no broker. EncryptDescryptService turns text and raw bytes
 * into ciphertext and back. PasswordBasedEncryptDescryptService recovers text only with the
 * passphrase it encrypted with. BinaryOutputMessage bytes read through BinaryInputMessage give
 * back the original string.
 */
using System;
using System.Text;
using WelneNex.InfrastructureServices.Mqtt;
using WelneNex.InfrastructureServices.Security;
using Xunit;

namespace WelneNex.InfrastructureServices.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptDescryptService_RoundTripsTextAndBytes()
        {
            var service = new EncryptDescryptService();
            // The umlaut and ß take two bytes each in UTF-8, so multi-byte characters must survive
            // the text round trip.
            var cipher = service.EncryptText("Grüße, broker");

            // Comparing with the plain UTF-8 bytes makes an encryption that returns its input
            // unchanged fail.
            Assert.NotEqual(Encoding.UTF8.GetBytes("Grüße, broker"), cipher);
            Assert.Equal("Grüße, broker", service.DecryptText(cipher));

            // The bytes include 0 and 255, the two ends of the byte range.
            var bytes = new byte[] { 0, 1, 2, 250, 255 };
            Assert.Equal(bytes, service.Decrypt(service.Encrypt(bytes)));
        }

        [Fact]
        public void PasswordBasedEncryptDescryptService_RoundTripsOnlyWithItsPassphrase()
        {
            var service = new PasswordBasedEncryptDescryptService();
            var cipher = service.Encrypt("secret text", "right passphrase");

            Assert.Equal("secret text", service.Decrypt(cipher, "right passphrase"));

            // The wrong passphrase may throw or yield other text; if it throws, wrong stays null,
            // and both outcomes pass the check below.
            string wrong = null;
            try
            {
                wrong = service.Decrypt(cipher, "wrong passphrase");
            }
            catch (Exception)
            {
                // Usually the padding check refuses the wrong key.
            }
            Assert.NotEqual("secret text", wrong);
        }

        [Fact]
        public void BinaryMessages_TurnTextIntoBytesAndBack()
        {
            var bytes = new BinaryOutputMessage("plain text").ToBinary();

            Assert.Equal("plain text", new BinaryInputMessage(bytes).ToString());
        }
    }
}
