using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// An RSA key pair kept as single-line XML key strings, so a key fits in an HTTP header or a
    /// QR code. EncryptS takes text of any length: a random AES key is wrapped with RSA-OAEP and
    /// carries the text, all in one base64 string.
    /// </summary>
    public class RSA
    {
        public string PrivateKey { get; set; } = "";
        public string PublicKey { get; set; } = "";

        public void CreateKey(int bits)
        {
            using var rsa = System.Security.Cryptography.RSA.Create(bits);
            PrivateKey = rsa.ToXmlString(true);
            PublicKey = rsa.ToXmlString(false);
        }

        public string PublicKeyFromPrivateKey()
        {
            using var rsa = Load(PrivateKey);
            return rsa.ToXmlString(false);
        }

        public string EncryptS(string plain)
        {
            using var rsa = Load(PublicKey);
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.GenerateKey();
            aes.GenerateIV();
            byte[] wrappedKey = rsa.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256);
            byte[] body = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV);
            return Convert.ToBase64String(wrappedKey.Concat(aes.IV).Concat(body).ToArray());
        }

        /// <summary>
        /// With throwOnError false a failure gives "" instead of an exception.
        /// </summary>
        public string DecryptS(string enc, bool throwOnError = true)
        {
            try
            {
                using var rsa = Load(PrivateKey);
                byte[] all = Convert.FromBase64String(enc);
                int keyLength = rsa.KeySize / 8;
                using var aes = Aes.Create();
                aes.Key = rsa.Decrypt(all.AsSpan(0, keyLength).ToArray(), RSAEncryptionPadding.OaepSHA256);
                byte[] iv = all.AsSpan(keyLength, 16).ToArray();
                return Encoding.UTF8.GetString(aes.DecryptCbc(all.AsSpan(keyLength + 16).ToArray(), iv));
            }
            catch (Exception) when (!throwOnError)
            {
                return "";
            }
        }

        /// <summary>
        /// Base64 RSA-SHA256 signature of the UTF-8 text.
        /// </summary>
        public string Sign(string data)
        {
            using var rsa = Load(PrivateKey);
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public bool Verify(string data, string signature)
        {
            try
            {
                using var rsa = Load(PublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static System.Security.Cryptography.RSA Load(string xmlKey)
        {
            var rsa = System.Security.Cryptography.RSA.Create();
            rsa.FromXmlString(xmlKey);
            return rsa;
        }
    }

    /// <summary>
    /// The part of a key pair a request needs: signing, and decrypting what the server encrypted
    /// to it.
    /// </summary>
    public class SimpleRSAWrapper
    {
        private readonly RSA rsa;

        public SimpleRSAWrapper() : this(new RSA()) { }

        public SimpleRSAWrapper(RSA key)
        {
            rsa = key;
        }

        public string PrivateKey
        {
            get { return rsa.PrivateKey; }
            set { rsa.PrivateKey = value; }
        }

        public string Sign(string data)
        {
            return rsa.Sign(data);
        }

        public string DecryptS(string enc)
        {
            return rsa.DecryptS(enc);
        }
    }
}
