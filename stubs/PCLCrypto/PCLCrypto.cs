// Stand-in for PCLCrypto's WinRTCrypto members that FaceLog's Comms calls, handing the AES work to
// System.Security.Cryptography (ECB, no padding: the caller pads to whole blocks).
using System;
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesEcb
    }

    public static class WinRTCrypto
    {
        public static CryptographicBuffer CryptographicBuffer { get; } = new CryptographicBuffer();
        public static SymmetricKeyAlgorithmProvider SymmetricKeyAlgorithmProvider { get; } = new SymmetricKeyAlgorithmProvider();
        public static CryptographicEngine CryptographicEngine { get; } = new CryptographicEngine();
    }

    public class CryptographicBuffer
    {
        public byte[] CreateFromByteArray(byte[] value)
        {
            return (byte[])value.Clone();
        }

        public void CopyToByteArray(byte[] buffer, out byte[] value)
        {
            value = (byte[])buffer.Clone();
        }

        public byte[] ConvertStringToBinary(string value, Encoding encoding)
        {
            return encoding.GetBytes(value);
        }

        public string ConvertBinaryToString(Encoding encoding, byte[] buffer)
        {
            return encoding.GetString(buffer);
        }
    }

    public class SymmetricKeyAlgorithmProvider
    {
        public SymmetricKeyAlgorithm OpenAlgorithm(SymmetricAlgorithm algorithm)
        {
            // The algorithm argument is ignored in this stub, so every key is AES and the engine
            // always uses ECB; the real provider opens the algorithm it is given.
            return new SymmetricKeyAlgorithm();
        }
    }

    public class SymmetricKeyAlgorithm
    {
        public CryptographicKey CreateSymmetricKey(byte[] keyMaterial)
        {
            var aes = Aes.Create();
            aes.Key = keyMaterial;
            return new CryptographicKey(aes);
        }
    }

    public class CryptographicKey
    {
        internal CryptographicKey(Aes aes)
        {
            Aes = aes;
        }

        internal Aes Aes { get; }
    }

    public class CryptographicEngine
    {
        /// <summary>The iv is not used by ECB.</summary>
        public byte[] Encrypt(CryptographicKey key, byte[] data, byte[] iv)
        {
            return key.Aes.EncryptEcb(data, PaddingMode.None);
        }

        public byte[] Decrypt(CryptographicKey key, byte[] data, byte[] iv)
        {
            return key.Aes.DecryptEcb(data, PaddingMode.None);
        }
    }
}
