/*
 * Plain data holder pairing one network interface with an IP address and a text description.
 */
using System.Net;
using System.Net.NetworkInformation;


namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public class AvailableNetwork
    {
        public string Description { get; set; }
        public IPAddress IpAddr { get; set; }
        public NetworkInterface NetworkInterface { get; set; }
    }
}
