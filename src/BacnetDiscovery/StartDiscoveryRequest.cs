/*
 * Bundles the inputs of a discovery run: interface, IP address, model list and discovery type. The
 * fields are internal, so only code in this assembly can read or change them.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;


namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public class StartDiscoveryRequest
    {
        internal NetworkInterface Net;
        internal IPAddress IpAddress;
        internal List<ModelNames> ModelName;
        internal DiscoverType DiscoverType;


        /// <summary>
        /// Stores the arguments without checks, so nulls are kept as given; the list is held by
        /// reference, so later changes by the caller show through.
        /// </summary>
        public StartDiscoveryRequest(NetworkInterface net, IPAddress ipAddress, List<ModelNames> modelName, DiscoverType discoverType)
        {
            Net = net;
            IpAddress = ipAddress;
            ModelName = modelName;
            DiscoverType = discoverType;
        }
    }
}
