using System;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    /// <summary>
    /// The older passphrase cipher (3DES). Key files and exports are written with
    /// CryptoEngineAES256 now; this one still reads what older versions wrote.
    /// </summary>
    public class CryptoEngine
    {
        public enum CryptoAlg { Default }

        /// <summary>
        /// Whether a password is strong enough for the given algorithm; Default is AES-256.
        /// </summary>
        public static bool KeyCheck(string password, out string reason, CryptoAlg alg = CryptoAlg.Default)
        {
            return CryptoEngineAES256.KeyCheck(password, out reason);
        }

        public static string MakeKeyTheRightSize(string key, int size = 24)
        {
            //if no key is given by the user, set a default key
            if (key.Length == 0)
            {
                key = "1234567890";
            }

            //New Implementation making use of StringBuilder
            StringBuilder keyBuilder = new StringBuilder(key);

            //loop checks if the length of the concatenated key is less than
            //the key size 24
            while (keyBuilder.Length < size)
            {
                //while it is less than 24 it concatenates the key again
                keyBuilder.Append(key);
            }

            //Here we override the string using the entire length of the
            //string builder
            string finalKey = keyBuilder.ToString();
            //then we return the truncated string
            return finalKey.Substring(0, size);
        }

        /// <summary>
        /// The key's first 24 bytes, as a character can take more than one. TripleDES refuses a key
        /// whose parts repeat (a password whose length divides 8, say) as weak, so such a key is
        /// replaced by its SHA-256 hash; no older file can have been written with it.
        /// </summary>
        static byte[] KeyBytes(string key)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(key)[..24];
            return TripleDES.IsWeakKey(bytes) ? SHA256.HashData(bytes)[..24] : bytes;
        }

        public static string Encrypt(string input, string _key)
        {
            //made use of static method "MakeKeyTheRightSize" to get a key of the right size
            string encryptionKey = MakeKeyTheRightSize(_key, 24);

            //we created a byte array that stores the bytes of the raw data string.
            //Every character in the string is taken apart, parsed into a byte equivalent, then the entire string is a byte data type.
            byte[] keyArray = Encoding.UTF8.GetBytes(input);

            //created instance variable from the cryptographic method with TripleDES
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider()
            {
                //converted the key into a byte format
                Key = KeyBytes(encryptionKey),
                //initialized cipher mode
                Mode = CipherMode.ECB,
                //padding scheme from PKCS: Public-key Cryptography Standards
                Padding = PaddingMode.PKCS7
            };

            //Transformation final block method takes byte array as parameter and settings
            byte[] transformedArray = tripleDES.CreateEncryptor().TransformFinalBlock(keyArray, 0, keyArray.Length);
            //cleanup and release any unused resources within the object
            tripleDES.Clear();

            //return the transformed array as a Base64 encoded string
            return Convert.ToBase64String(transformedArray, 0, transformedArray.Length);
        }

        public static string Decrypt(string input, string _key)
        {
            //made use of static method "MakeKeyTheRightSize" to get a key of the right size
            string decryptionKey = MakeKeyTheRightSize(_key, 24);

            //static method takes the encrypted string then converts it into a byte array
            byte[] keyArray = Convert.FromBase64String(input);

            //created an instance of triple DES with the same settings used
            //for encrypting
            TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider()
            {
                //converted the string input key into a byte array
                Key = KeyBytes(decryptionKey),
                //for this condition we are using ECB Mode "electronic codebook"
                Mode = CipherMode.ECB,
                //is the padding maintainted during the crypto operation for algorithm blocks
                Padding = PaddingMode.PKCS7
            };

            //we create another byte array holding the result of the decryptor's transformfinalblock method,
            //which takes the input array, the start offset and the number of bytes.
            //In this case the offset is where the inputted data starts (all of it) which is 0 and the count
            //is the keyarray length itself.
            byte[] decryptKeyArray = tripleDES.CreateDecryptor().TransformFinalBlock(keyArray, 0, keyArray.Length);
            //cleanup and release any unused resources within the object 
            tripleDES.Clear();
            //get the decryption string which would be the byte array in string format.
            return Encoding.UTF8.GetString(decryptKeyArray);
        }

    }
}
