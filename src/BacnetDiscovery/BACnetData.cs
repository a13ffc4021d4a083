/*
 * Static state visible to the whole process: a device list, an index and a packet retry counter.
 */
using System.Collections.Generic;


namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public static class BACnetData
    {
        /// <summary>
        /// Null until some code assigns a list, since no initializer is given.
        /// </summary>
        public static List<BacnetDevice> Devices;
        public static int DeviceIndex = 0;
        public static uint PacketRetryCount = 0;
    }
}
