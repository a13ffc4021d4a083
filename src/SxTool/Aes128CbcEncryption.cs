/*
 * Encrypts and decrypts strings with AES in CBC mode, producing or taking Base64 ciphertext. Each
 * public method builds a provider from one of two private factories, runs one TransformFinalBlock
 * over the whole input, and disposes the provider and transform on exit. The standard pair takes a
 * 128-bit key through UTF-8 and uses PKCS7 padding. The driver pair takes a 256-bit key from the
 * lower-cased key through a caller-chosen encoding and uses zero padding. Any exception inside is
 * written to the console and becomes a null return, whether from bad Base64, a null argument or a
 * padding failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JALREREN.Electron.Wrapper.SxTool
{
    public class Aes128CbcEncryption
    {
        /// <summary>
        /// The clear text is read as UTF-8, so only Decrypt with the same key and IV strings
        /// reverses the result; DecryptDriver uses a different key size and padding.
        /// </summary>
        public static string Encrypt(string clearText, string secretKey, string initVector)
        {
            try
            {
                using AesCryptoServiceProvider aesAlg = GetCryptoProviderStandard(secretKey, initVector);

                byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(clearText);
                using ICryptoTransform transform = aesAlg.CreateEncryptor();
                byte[] encryptedBytes = transform.TransformFinalBlock(
                  bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);

                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
                return null;
            }
        }


        /// <summary>
        /// With PKCS7 padding, a wrong key or IV usually fails the padding check, so the method
        /// returns null rather than garbled text.
        /// </summary>
        public static string Decrypt(string data, string secretKey, string initVector)
        {
            try
            {
                using AesCryptoServiceProvider aesAlg = GetCryptoProviderStandard(secretKey, initVector);

                byte[] bytesToBeDecrypted = Convert.FromBase64String(data);
                using ICryptoTransform transform = aesAlg.CreateDecryptor();
                byte[] decryptedBytes = transform.TransformFinalBlock(
                    bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);

                return Encoding.UTF8.GetString(decryptedBytes);
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The same textEncoding turns the key, the IV and the clear text into bytes, so
        /// DecryptDriver must be given that encoding to reverse the result.
        /// </summary>
        public static string EncryptDriver(string clearText, string secretKey, string initVector, Encoding textEncoding)
        {
            try
            {
                using AesCryptoServiceProvider aesAlg = GetCryptoProviderForDriver(secretKey, initVector, textEncoding);

                byte[] bytesToBeEncrypted = textEncoding.GetBytes(clearText);
                using ICryptoTransform transform = aesAlg.CreateEncryptor();
                byte[] encryptedBytes = transform.TransformFinalBlock(
                  bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);

                return Convert.ToBase64String(encryptedBytes);
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
                return null;
            }
        }


        public static string DecryptDriver(string data, string secretKey, string initVector, Encoding textEncoding)
        {
            try
            {
                using AesCryptoServiceProvider aesAlg = GetCryptoProviderForDriver(secretKey, initVector, textEncoding);

                byte[] bytesToBeDecrypted = Convert.FromBase64String(data);
                using ICryptoTransform transform = aesAlg.CreateDecryptor();
                byte[] decryptedBytes = transform.TransformFinalBlock(
                    bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);

                return textEncoding.GetString(decryptedBytes);
            }
            catch (Exception Ex)
            {
                Console.WriteLine(Ex.Message);
                return null;
            }
        }

        private static AesCryptoServiceProvider GetCryptoProviderStandard(string secretKey, string initVector)
        {
            var aesAlg = new AesCryptoServiceProvider
            {
                KeySize = 128,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7
            };

            // Padding with NUL characters to 16 and then cutting to 16 bytes covers both short
            // keys and keys that UTF-8 expands past 16 bytes. For example, "abc" gives its 3 bytes
            // and 13 zero bytes, and a 20-character ASCII key keeps only its first 16 bytes.
            var key = Encoding.UTF8.GetBytes(secretKey.PadRight(16, '\0'));
            if (key.Length > 16)
            {
                byte[] key2 = new byte[16];
                System.Buffer.BlockCopy(key, 0, key2, 0, 16);
                key = key2;
            }

            // Code page 28591 writes one byte per character, so after padding the IV has 16 bytes
            // unless initVector is longer; the cut below handles that case.
            var iv = Encoding.GetEncoding(28591).GetBytes(initVector.PadRight(16, '\0'));
            if (iv.Length > 16)
            {
                byte[] iv2 = new byte[16];
                System.Buffer.BlockCopy(iv, 0, iv2, 0, 16);
                iv = iv2;
            }

            aesAlg.Key = key;
            aesAlg.IV = iv;

            return aesAlg;
        }

        private static AesCryptoServiceProvider GetCryptoProviderForDriver(string secretKey, string initVector, Encoding textEncoding)
        {
            var aesAlg = new AesCryptoServiceProvider
            {
                KeySize = 256,
                BlockSize = 128,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.Zeros
            };

            // Lower-casing makes keys that differ only in letter case equal. For example, with a
            // UTF-16 encoding "Key" becomes "key" plus 29 NULs, which is 64 bytes, cut to the
            // first 32, that is the first 16 characters.
            var key = textEncoding.GetBytes(secretKey.ToLower().PadRight(32, '\0'));
            if (key.Length > 32)
            {
                byte[] key2 = new byte[32];
                System.Buffer.BlockCopy(key, 0, key2, 0, 32);
                key = key2;
            }

            // Unlike the standard factory, the IV goes through textEncoding too, and it is cut to
            // 16 bytes when that encoding yields more.
            var iv = textEncoding.GetBytes(initVector.PadRight(16, '\0'));
            if (iv.Length > 16)
            {
                byte[] iv2 = new byte[16];
                System.Buffer.BlockCopy(iv, 0, iv2, 0, 16);
                iv = iv2;
            }

            aesAlg.Key = key;
            aesAlg.IV = iv;

            return aesAlg;
        }
    }    
}
