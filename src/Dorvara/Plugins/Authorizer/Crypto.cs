using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorvara.Plugins.Authorizer
{
    /// <summary>
    /// Encrypts and decrypts the messages exchanged with the licence server.
    /// </summary>
    internal static class Crypto
    {
        /// <summary>
        /// Encrypts a text.
        /// </summary>
        /// <param name="text">The text to encrypt.</param>
        /// <param name="passPhrase">The pass phrase that the key is derived from.</param>
        /// <param name="salt">The salt of the key derivation.</param>
        /// <param name="key">The key text, derived together with the pass phrase.</param>
        /// <param name="iterations">The iteration count of the key derivation.</param>
        /// <param name="vector">The text that the initialization vector is derived from.</param>
        /// <param name="keySize">The key size in bits.</param>
        /// <returns>The encrypted text, in Base64.</returns>
        public static string Encode(string text, string passPhrase, string salt, string key, int iterations, string vector, int keySize)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (SymmetricAlgorithm algorithm = CreateAlgorithm(passPhrase, salt, key, iterations, vector, keySize))
            using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        /// <summary>
        /// Decrypts a text that <see cref="Encode"/> encrypted with the same values.
        /// </summary>
        /// <param name="text">The encrypted text, in Base64.</param>
        /// <param name="passPhrase">The pass phrase that the key is derived from.</param>
        /// <param name="salt">The salt of the key derivation.</param>
        /// <param name="key">The key text, derived together with the pass phrase.</param>
        /// <param name="iterations">The iteration count of the key derivation.</param>
        /// <param name="vector">The text that the initialization vector is derived from.</param>
        /// <param name="keySize">The key size in bits.</param>
        /// <returns>The decrypted text.</returns>
        public static string Decode(string text, string passPhrase, string salt, string key, int iterations, string vector, int keySize)
        {
            byte[] cipher = Convert.FromBase64String(text);
            using (SymmetricAlgorithm algorithm = CreateAlgorithm(passPhrase, salt, key, iterations, vector, keySize))
            using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// Creates the AES algorithm with the derived key and initialization vector.
        /// </summary>
        /// <returns>The algorithm, ready to create a transform.</returns>
        private static SymmetricAlgorithm CreateAlgorithm(string passPhrase, string salt, string key, int iterations, string vector, int keySize)
        {
            Aes algorithm = Aes.Create();
            algorithm.KeySize = keySize;
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.PKCS7;
            using (Rfc2898DeriveBytes derivation = new Rfc2898DeriveBytes(passPhrase + key, Encoding.UTF8.GetBytes(salt), iterations))
            using (SHA256 hash = SHA256.Create())
            {
                algorithm.Key = derivation.GetBytes(keySize / 8);
                byte[] vectorHash = hash.ComputeHash(Encoding.UTF8.GetBytes(vector));
                byte[] iv = new byte[algorithm.BlockSize / 8];
                Array.Copy(vectorHash, iv, iv.Length);
                algorithm.IV = iv;
            }

            return algorithm;
        }
    }
}
