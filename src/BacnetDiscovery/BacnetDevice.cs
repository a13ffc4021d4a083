
/*
 * Holds the properties read from one discovered BACnet device. Assigning FirmwareRevision stores
 * it and recomputes SupportUwpBridgeFeature through BridgeUwpDevice, so the flag always matches
 * the last assigned firmware string. Reset returns every property to an empty state for reuse.
 */
namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public class BacnetDevice
    {
        public int VendorIdentifier { get; set; }
        public string ObjectName { get; set; }
        public ModelNames ModelName { get; set; }
        public string ApplicationSoftwareVersion { get; set; }
        public System.Net.IPAddress IpAddress { get; set; }

        private string FirmwareRevision_; // Do not use this

        public string FirmwareRevision { // Getter returns FirmwareRevision_, setter set FirmwareRevision_ and update SupportUwpBridgeFeature
            get {
                return FirmwareRevision_;
            }
            set {
                FirmwareRevision_ = value;
                CheckUwpBridgeSupport();
            }
        }

        public bool SupportUwpBridgeFeature { get; private set; } // Readonly property

        // Call after set FirmwareRevision
        internal void CheckUwpBridgeSupport()
        {
            // The flag is computed only from the backing field, so a null firmware after Reset is
            // also passed through this check.
            SupportUwpBridgeFeature = JsonClassSupport.BridgeUwpDevice.CheckUwpBridgeSupport(FirmwareRevision_);
        }

        internal void Reset()
        {
            // -1, NONE and nulls mark each property as not yet filled.
            VendorIdentifier = -1;
            ObjectName = null;
            ModelName = ModelNames.NONE;
            FirmwareRevision = null; // Trigger CheckUwpBridgeSupport()
            ApplicationSoftwareVersion = null;
            IpAddress = null;
        }
    }
}
