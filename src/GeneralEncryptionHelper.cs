/*
 * Encrypts and decrypts strings with AES-256 in CBC mode under a fixed key and IV, with ciphertext
 * passed around as Base64; Web uses it to read incoming request fields and to encrypt the outgoing
 * signature image.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CyneVan
{
    public class GeneralEncryptionHelper
    {
        private const string Key = "encJzeci28+yTtit1lbQTDbixL7fKUOwJSlwea2GeaM=";
        private const string IvBase64 = "wGumwLIzRlJW+o4ZhDzqDA==";

        public static String Encrypt(String plainText)
        {
            // Text becomes UTF-16 bytes through Encoding.Unicode, so Decrypt must use the same
            // encoding to get the original string back.
            var clearBytes = Encoding.Unicode.GetBytes(plainText);
            using (var aesCryptoServiceProvider = CreateAesCryptoServiceProvider())
            using (var cryptoTransform = aesCryptoServiceProvider.CreateEncryptor())
            {
                return Convert.ToBase64String(cryptoTransform.TransformFinalBlock(clearBytes, 0, clearBytes.Length));
            }
        }

        public static String Decrypt(String encryptedText)
        {
            // Input that is not valid Base64 throws FormatException here, and ciphertext whose
            // padding fails to check throws CryptographicException from TransformFinalBlock.
            var protectedBytes = Convert.FromBase64String(encryptedText);
            using (var aesCryptoServiceProvider = CreateAesCryptoServiceProvider())
            using (var cryptoTransform = aesCryptoServiceProvider.CreateDecryptor())
            {
                var resultArray = cryptoTransform.TransformFinalBlock(protectedBytes, 0, protectedBytes.Length);
                return Encoding.Unicode.GetString(resultArray);
            }
        }

        /// <summary>
        /// Each call builds and disposes its own provider; since the IV never changes, equal
        /// plaintexts give equal ciphertexts.
        /// </summary>
        private static AesCryptoServiceProvider CreateAesCryptoServiceProvider()
        {
            return new AesCryptoServiceProvider
            {
                BlockSize = 128,
                KeySize = 256,
                IV = Convert.FromBase64String(IvBase64),
                Key = Convert.FromBase64String(Key),
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };
        }
    }
}
