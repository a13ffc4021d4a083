/*
 * Mutable record for one device: its identity, address and port, file location, network settings,
 * firmware and login data.
 */
using System.Net;


namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public class InfoDevice
    {
        public string Name { get; set; }
        /// <summary>
        /// Defaults to VMUCEM, the enum's zero value, rather than NONE until it is assigned.
        /// </summary>
        public ModelNames ModelName { get; set; }
        public IPAddress IpAddress { get; set; }
        public string HostName { get; set; }
        /// <summary>
        /// Returns the IP address as text when it is set; otherwise it falls back to HostName,
        /// which may itself be null.
        /// </summary>
        public string IpOrHostname => IpAddress?.ToString() ?? HostName;
        public int Port { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsValid { get; set; }
        public string MacAddress { get; set; }
        public bool IsDhcp { get; set; }
        public string Firmware { get; set; }
        public bool IsConnectionAllowed { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
