using System;
using System.Security.Cryptography;
using System.Text;

namespace JALREREN.Electron.Wrapper.SxTool
{
    public class PasswordCryptor
    {
        private const String SecretPassphrase =
          "PLACEHOLDER_SECRET_PASSPHRASE";

        public static string PwdEncrypt(string text, string passphrase = SecretPassphrase)
        {
            var aesProvider = new AesCryptoServiceProvider();
            aesProvider.GenerateIV();
            string enctext = Aes128CbcEncryption.Encrypt(text, passphrase, System.Text.Encoding.Default.GetString(aesProvider.IV));
            byte[] encbytes = Convert.FromBase64String(enctext);
            byte[] result = new byte[aesProvider.IV.Length + encbytes.Length];
            Buffer.BlockCopy(aesProvider.IV, 0, result, 0, aesProvider.IV.Length);
            Buffer.BlockCopy(encbytes, 0, result, aesProvider.IV.Length, result.Length - aesProvider.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string PwdDecrypt(string encrypted, string passphrase = SecretPassphrase)
        {
            byte[] enccontent = Convert.FromBase64String(encrypted);
            byte[] ivbytes = new byte[16];
            byte[] encbytes = new byte[enccontent.Length - 16];
            Array.Copy(enccontent, ivbytes, 16);
            Array.Copy(enccontent, 16, encbytes, 0, enccontent.Length - 16);

            return Aes128CbcEncryption.Decrypt(Convert.ToBase64String(encbytes), passphrase, System.Text.Encoding.Default.GetString(ivbytes));
        }
    }
}
