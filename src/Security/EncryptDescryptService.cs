/*
 * Symmetric encryption with a key and IV held in fields. Encrypt compresses with Deflate and then
 * encrypts with Rijndael at its default settings, and Decrypt reverses this by decrypting first
 * and then decompressing. EncryptText and DecryptText add UTF-8 conversion around those steps, so
 * text encrypted here round-trips through DecryptText using the same key and IV.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace WelneNex.InfrastructureServices.Security
{
    public class EncryptDescryptService
    {
        private readonly byte[] _key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

        private readonly byte[] _iv = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

        public byte[] EncryptText(string plainText)
        {
            return Encrypt(Encoding.UTF8.GetBytes(plainText));
        }

        public string DecryptText(byte[] cipherData)
        {
            return Encoding.UTF8.GetString(Decrypt(cipherData));
        }

        public byte[] Encrypt(byte[] plainData)
        {
            using (var provider = new RijndaelManaged())
            {
                provider.Key = _key;
                provider.IV = _iv;
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoTransform = provider.CreateEncryptor(provider.Key, provider.IV))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            // The Deflate stream writes into the crypto stream, so data is
                            // compressed before it is encrypted.
                            using (var deflateStream = new DeflateStream(cryptoStream, CompressionMode.Compress))
                            {
                                deflateStream.Write(plainData, 0, plainData.Length);
                                // Closing the Deflate stream and then the crypto stream flushes
                                // the last compressed bytes and the final padded cipher block.
                                // Reading the buffer before that would return truncated output.
                                // ToArray still works on a closed MemoryStream.
                                deflateStream.Close();
                                cryptoStream.Close();
                                return memoryStream.ToArray();
                            }
                        }
                    }
                }
            }
        }

        public byte[] Decrypt(byte[] cipherData)
        {
            using (var provider = new RijndaelManaged())
            {
                provider.Key = _key;
                provider.IV = _iv;
                using (var memoryStream = new MemoryStream(cipherData))
                {
                    using (var cryptoTransform = provider.CreateDecryptor(provider.Key, provider.IV))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                        {
                            // Reading pulls bytes through decryption first and decompression
                            // second, mirroring Encrypt's order. Corrupt input typically fails
                            // here with an exception while reading.
                            using (var deflateStream = new DeflateStream(cryptoStream, CompressionMode.Decompress))
                            {
                                using (var expandedDataStream = new MemoryStream())
                                {
                                    deflateStream.CopyTo(expandedDataStream);
                                    return expandedDataStream.ToArray();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
