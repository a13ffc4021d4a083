/*
 * Records a device at a bus address with its id, firmware version and revision; the constructor
 * sets all four once and they are read-only outside it.
 */
namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class FoundDevice
    {
        public int Address { get; private set; }
        public int DeviceID { get; private set; }
        public int FirmwareVersion { get; private set; }
        public int FirmwareRevision { get; private set; }

        public FoundDevice(int address, int deviceID, int firmwareVersion, int firmwareRevision)
        {
            Address = address;
            DeviceID = deviceID;
            FirmwareVersion = firmwareVersion;
            FirmwareRevision = firmwareRevision;
        }
    }
}
