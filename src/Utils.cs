using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace JALREREN.Electron.Wrapper
{
    public static class Utils
    {
        /// <summary>
        /// True for a dotted IPv4 address, false for a serial port name.
        /// </summary>
        public static bool GetIfIpAddress(string portOrIp)
        {
            return portOrIp != null && Regex.IsMatch(portOrIp.Trim(), @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(portOrIp.Trim(), out _);
        }

        /// <summary>
        /// "MSW", "LSW" or "MSB" (with or without the ENDIANNESS_ prefix, any case); anything else is
        /// DONTCARE.
        /// </summary>
        public static Constants.Endianness GetCurrentEndianness(string deviceEndianness)
        {
            string name = (deviceEndianness ?? "").Trim().ToUpperInvariant();
            if (!name.StartsWith("ENDIANNESS_"))
            {
                name = "ENDIANNESS_" + name;
            }
            return Enum.TryParse(name, out Constants.Endianness endianness) ? endianness : Constants.Endianness.ENDIANNESS_DONTCARE;
        }

        /// <summary>
        /// True while the client's socket is still open at the other end.
        /// </summary>
        public static bool PingClient(TcpClient client)
        {
            try
            {
                return !(client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Where current lies between min and max, as a percentage.
        /// </summary>
        public static double GetProgress(int max, int min, int? current)
        {
            if (max <= min)
            {
                return 100;
            }
            return (current.GetValueOrDefault(min) - min) * 100.0 / (max - min);
        }

        /// <summary>
        /// Decimal text, or hexadecimal text starting with 0x.
        /// </summary>
        public static long GetAddressByStringInt64(string value)
        {
            string text = value.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToInt64(text.Substring(2), 16);
            }
            return long.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The path in the composed Unicode form the native library expects.
        /// </summary>
        public static string ToUnicode(string text)
        {
            return text.Normalize(NormalizationForm.FormC);
        }
    }
}
