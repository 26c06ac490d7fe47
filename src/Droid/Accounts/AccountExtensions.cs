/*
 * Encrypts and decrypts credential strings with AES, packing the ciphertext and IV into one string
 * so the result can be stored as text. Encrypt and Decrypt never store a key: both call CreateKey,
 * which derives it each time from the string returned by the native Whisper export, the shared
 * Salt and a fixed iteration count. Because the inputs are the same on every call, Decrypt
 * recreates the key Encrypt used. Any failure in either direction is rethrown as a
 * CredentialsStorageException that keeps only the original message.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;

namespace Mobile4.Droid.Accounts
{
    static public class AccountExtensions
    {
        /// <summary>
        /// Passed to every key derivation, so Encrypt and Decrypt derive the same key.
        /// </summary>
        private static readonly byte[] Salt = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Native export whose returned string pointer is the only secret input to CreateKey.
        /// </summary>
        [DllImport("libnativedroid.so", EntryPoint = "whisper")]
        static extern IntPtr Whisper();

        /// <summary>
        /// Encrypts the credential using AES 256 CBC
        /// </summary>
        /// <returns>The encrypted credential.</returns>
        /// <param name="textToEncrypt">String to encrypt.</param>
        public static string Encrypt(this string textToEncrypt)
        {
            try
            {
                // Aes.Create generates a fresh random IV, which is why the IV has to travel with
                // the ciphertext.
                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = CreateKey(32);

                    byte[] encrypted = AesEncryptStringToBytes(textToEncrypt, aesAlg.Key, aesAlg.IV);

                    // Produces "<base64 ciphertext>;<base64 IV>". Base64 never contains ';', so
                    // Decrypt can split on the first ';'.
                    return Convert.ToBase64String(encrypted) + ";" + Convert.ToBase64String(aesAlg.IV);
                }
            }
            catch (Exception e)
            {
                throw new CredentialsStorageException(e.Message);
            }
        }

        /// <summary>
        /// Decrypts the credential using AES 256 CBC
        /// </summary>
        /// <returns>The decrypted credential.</returns>
        /// <param name="textToDecrypt">String to decrypt.</param>
        public static string Decrypt(this string textToDecrypt)
        {
            try
            {
                // Everything after the first ';' is the IV. With no ';', IndexOf returns -1 and
                // the IV becomes the whole string, but the next line then calls Substring(0, -1),
                // which throws, and the error surfaces as a CredentialsStorageException.
                var iv = textToDecrypt.Substring(textToDecrypt.IndexOf(';') + 1, textToDecrypt.Length - textToDecrypt.IndexOf(';') - 1);
                textToDecrypt = textToDecrypt.Substring(0, textToDecrypt.IndexOf(';'));

                // The key is derived again rather than stored. This works only while Whisper
                // returns the same string it returned at encryption time.
                return AesDecryptStringFromBytes(Convert.FromBase64String(textToDecrypt), CreateKey(32), Convert.FromBase64String(iv));
            }
            catch (Exception e)
            {
                throw new CredentialsStorageException(e.Message);
            }
        }

        private static byte[] AesEncryptStringToBytes(string plainText, byte[] key, byte[] iv)
        {
            // An empty string is rejected, so encrypting "" ends in a CredentialsStorageException
            // rather than an empty ciphertext.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key");
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException("iv");
            byte[] encrypted;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        // StreamWriter defaults to UTF-8, and the StreamReader in
                        // AesDecryptStringFromBytes reads UTF-8 by default, so text round-trips.
                        swEncrypt.Write(plainText);
                    }

                    // Read only after the writer and CryptoStream are disposed, because disposal
                    // flushes the final padded block; reading inside the using block would lose
                    // it.
                    encrypted = msEncrypt.ToArray();
                }
            }

            return encrypted;
        }

        private static string AesDecryptStringFromBytes(byte[] cipherText, byte[] key, byte[] iv)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key");
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException("iv");

            string plaintext = null;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    plaintext = srDecrypt.ReadToEnd();
            }

            return plaintext;
        }

        /// <summary>
        /// Rfc2898DeriveBytes is PBKDF2. The same password, salt and iteration count always give
        /// the same bytes, so 32 bytes here yields a repeatable AES-256 key.
        /// </summary>
        private static byte[] CreateKey(int keyBytes = 32)
        {
            var aString = Marshal.PtrToStringAnsi(Whisper());

            const int Iterations = 300;
            var keyGenerator = new Rfc2898DeriveBytes(aString, Salt, Iterations);

            return keyGenerator.GetBytes(keyBytes);
        }
    }
}
