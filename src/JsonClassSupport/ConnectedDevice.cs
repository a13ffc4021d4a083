
/*
 * Holds one device on a connection: its instance id, bus address, displayed address and IP
 * address, which stay writable, and its identity and firmware numbers, which are fixed at
 * construction.
 */
namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ConnectedDevice
    {
        public int InstanceId { get; set; }

        public int Address { get; set; }

        public int ShowingAddress { get; set; }

        public string IpAddress { get; set; }

        public int CalmetoCode { get; private set; }

        public int FirmwareVersion { get; private set; }

        public int FirmwareRevision { get; private set; }

        public ConnectedDevice(int instanceId, int address, int showingAddress, string ipAddress, int deviceID, int firmwareVersion, int firmwareRevision)
        {
            InstanceId = instanceId;
            Address = address;
            ShowingAddress = showingAddress;
            IpAddress = ipAddress;
            // The deviceID argument is stored as CalmetoCode.
            CalmetoCode = deviceID;
            FirmwareVersion = firmwareVersion;
            FirmwareRevision = firmwareRevision;
        }
    }



}
