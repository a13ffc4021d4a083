using System;

namespace JALREREN.Electron.Wrapper
{
    public class DeviceParameters
    {
        public static class Utils
        {
            /// <summary>
            /// A register address given as hexadecimal text.
            /// </summary>
            public static int GetAddressByStringInt32(string address)
            {
                return Convert.ToInt32(address, 16);
            }
        }
    }
}
