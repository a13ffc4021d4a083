/*
 * Wraps the standard AES routine with a fresh random IV on every call. The IV is stored as the
 * first 16 bytes of the Base64 output, so decryption needs only the passphrase.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JALREREN.Electron.Wrapper.SxTool
{
    public class PasswordCryptor
    {
        // The passphrase has no default: no key is kept in the program.
        public static string PwdEncrypt(string text, string passphrase)
        {
            using var aesProvider = new AesCryptoServiceProvider();
            aesProvider.GenerateIV();
            // Latin-1 maps each IV byte to one character and back unchanged.
            string enctext = Aes128CbcEncryption.Encrypt(text, passphrase, System.Text.Encoding.GetEncoding(28591).GetString(aesProvider.IV));
            // For example, a 6-byte password pads to one 16-byte block, so IV plus ciphertext is
            // 32 bytes and the result is 44 Base64 characters.
            byte[] encbytes = Convert.FromBase64String(enctext);
            byte[] result = new byte[aesProvider.IV.Length + encbytes.Length];
            Buffer.BlockCopy(aesProvider.IV, 0, result, 0, aesProvider.IV.Length);
            Buffer.BlockCopy(encbytes, 0, result, aesProvider.IV.Length, result.Length - aesProvider.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string PwdDecrypt(string encrypted, string passphrase)
        {
            // The input must decode to at least 16 bytes: bytes 0 to 15 become the IV, and the
            // rest goes back to Decrypt as Base64.
            byte[] enccontent = Convert.FromBase64String(encrypted);
            byte[] ivbytes = new byte[16];
            byte[] encbytes = new byte[enccontent.Length - 16];
            Array.Copy(enccontent, ivbytes, 16);
            Array.Copy(enccontent, 16, encbytes, 0, enccontent.Length - 16);

            return Aes128CbcEncryption.Decrypt(Convert.ToBase64String(encbytes), passphrase, System.Text.Encoding.GetEncoding(28591).GetString(ivbytes));
        }
    }
}
