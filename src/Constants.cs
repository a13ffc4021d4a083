using System;
using System.IO;

namespace JALREREN.Electron.Wrapper
{
    public static class Constants
    {
        /// <summary>
        /// Word order of multi-register values on a device.
        /// </summary>
        public enum Endianness
        {
            ENDIANNESS_DONTCARE,
            ENDIANNESS_LSW,
            ENDIANNESS_MSW,
            ENDIANNESS_MSB,
        }

        /// <summary>
        /// The connections database. Settable, so that a host or a test can point it elsewhere.
        /// </summary>
        public static string SQLiteFullPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALREREN", "connections.sqlite");

        public const int ModbusFailureRetry = 3;
        public const int RETRY_FOR_DISCONNECT_STATUS = 3;
        /// <summary>Milliseconds between two connection checks asked of the front end.</summary>
        public const int CHECK_CONNECTION_DEVICE_EVERY = 5000;
        public const int UWPA_DEVICE_ADDRESS = 247;

        public const string LocalhostIpAddress = "127.0.0.1";
        /// <summary>Local end of the SSH tunnel to a UWP bridge.</summary>
        public const uint UwpBridgeJalrerenPort = 50502;
        public const string UwpBridgeUserName = "modbusbridge";
        public const string UwpBridgeMinFirmware = "1.2.0";
        /// <summary>Milliseconds between two pings of a started UWP bridge.</summary>
        public const int UwpBridgePingInterval = 10000;

        public const string CurrentVersion = "1.0.0";
        public const string CurrentVersionInfo = "";
    }
}
