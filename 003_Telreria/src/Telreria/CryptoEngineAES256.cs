/*
 * Encrypts text into one self-contained base64 string using only a password, and decrypts it back.
 * Encrypt draws a fresh salt and nonce and derives the 256-bit key from the password and salt
 * through DeriveKey. It then packs everything Decrypt needs in front of the ciphertext. Decrypt
 * slices the same fixed offsets back out and derives the key again. KeyCheck is separate and
 * judges only the password's length.
 */
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// AES-256-GCM under a key derived from a password (PBKDF2-SHA256, random salt). The result
    /// is base64 of salt, nonce, tag and ciphertext; a wrong password fails to decrypt.
    /// </summary>
    public static class CryptoEngineAES256
    {
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int Iterations = 100000;
        public const int MinimumKeyLength = 8;

        public static string Encrypt(string plain, string password)
        {
            // A new salt and nonce are drawn on every call, so encrypting the same text twice
            // gives different output.
            byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] data = Encoding.UTF8.GetBytes(plain);
            byte[] cipher = new byte[data.Length];
            byte[] tag = new byte[TagSize];
            using (var gcm = new AesGcm(DeriveKey(password, salt), TagSize))
            {
                gcm.Encrypt(nonce, data, cipher, tag);
            }
            // The layout is salt(16) nonce(12) tag(16) ciphertext, and the ciphertext is as long
            // as the UTF-8 text, so "hello" gives 49 bytes, which is 68 base64 characters.
            return Convert.ToBase64String(salt.Concat(nonce).Concat(tag).Concat(cipher).ToArray());
        }

        public static string Decrypt(string input, string password)
        {
            byte[] all = Convert.FromBase64String(input);
            // The parts sit at offsets 0-15, 16-27 and 28-43, then the rest; input that decodes to
            // fewer than 44 bytes makes these range slices throw.
            byte[] salt = all[..SaltSize];
            byte[] nonce = all[SaltSize..(SaltSize + NonceSize)];
            byte[] tag = all[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
            byte[] cipher = all[(SaltSize + NonceSize + TagSize)..];
            byte[] plain = new byte[cipher.Length];
            using (var gcm = new AesGcm(DeriveKey(password, salt), TagSize))
            {
                // A wrong password or altered bytes fail the tag check and throw here instead of
                // returning wrong text.
                gcm.Decrypt(nonce, cipher, tag, plain);
            }
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// A password must have at least MinimumKeyLength characters.
        /// </summary>
        public static bool KeyCheck(string password, out string reason)
        {
            // Null, empty and 7-character passwords all get the same reason; 8 characters pass.
            if (string.IsNullOrEmpty(password) || password.Length < MinimumKeyLength)
            {
                reason = $"must be at least {MinimumKeyLength} characters long.";
                return false;
            }
            reason = "";
            return true;
        }

        private static byte[] DeriveKey(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        }
    }
}
