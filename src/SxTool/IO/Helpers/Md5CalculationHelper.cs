using System;
using System.Security.Cryptography;
using System.Text;

namespace JALREREN.Electron.Wrapper.SxTool.IO.Helpers
{
    public static class Md5CalculationHelper
    {
        /// <summary>   Gets the MD 5 hash. </summary>
        /// <param name="input">    The input. </param>
        /// <returns>   The Hash MD 5. </returns>
        public static string GetMd5Hash(string input)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] data = Encoding.UTF8.GetBytes(input);
            data = md5Hasher.ComputeHash(data);

            StringBuilder returnValue = new StringBuilder();
            foreach (byte t in data)
            {
                // Each byte gives two lowercase hex digits, so the 16-byte hash becomes 32
                // characters.
                returnValue.Append(t.ToString("x2").ToLower());
            }
            return returnValue.ToString().Replace("-", "");
        }

        /// <summary>   Gets the MD 5 hash. </summary>
        /// <param name="input">    The input. </param>
        /// <returns>   The Hash MD 5. </returns>
        public static string GetMd5HashOnlyForOldFw(string input)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            // This returns uppercase hex and hashes the Encoding.Default bytes, so its result
            // differs in case from GetMd5Hash. For non-ASCII input the bytes hashed can also
            // differ.
            return BitConverter.ToString(md5Hasher.ComputeHash(Encoding.Default.GetBytes(input))).Replace("-", "");
        }

    }
}
