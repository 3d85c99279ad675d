using System.Linq;
using System.Security.Cryptography;

namespace CyroTo.Utils
{
    /// <summary>
    /// AES (CBC, PKCS7) with the key also used as IV, so the same data and key always give the
    /// same bytes.
    /// </summary>
    public static class SecurityExtension
    {
        public static byte[] AESEncrypt(this byte[] data, byte[] key)
        {
            using var aes = Create(key);
            using var enc = aes.CreateEncryptor();
            return enc.TransformFinalBlock(data, 0, data.Length);
        }

        public static byte[] AESDecrypt(this byte[] data, byte[] key)
        {
            using var aes = Create(key);
            using var dec = aes.CreateDecryptor();
            return dec.TransformFinalBlock(data, 0, data.Length);
        }

        private static Aes Create(byte[] key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = key.Take(16).ToArray();
            return aes;
        }
    }
}
