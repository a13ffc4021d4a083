/*
 * Holds one device found on the bus: its bus address, IP address, device type ID and firmware
 * version and revision, plus an optional database id. Equality and hashing use only address, type
 * ID and IP address, so lists can spot duplicates. The database id and firmware values play no
 * part in equality.
 */
namespace JALREREN.Electron.Wrapper.Manager
{
    class ConnectedDevice
    {
        /// <summary>
        /// Id referencing a entry inside the device's database
        /// </summary>
        public int DatabaseId { get; set; }
        /// <summary>
        /// Settable after construction so an address change can be applied to the stored device in
        /// place.
        /// </summary>
        public int Address { get; set; }
        public string IpAddress { get; set; }
        public int DeviceID { get; private set; }
        public int FirmwareVersion { get; private set; }

        public int FirmwareRevision { get; private set; }

        public ConnectedDevice(int address, string ipAddress, int deviceID, int firmwareVersion,
            int firmwareRevision)
        {
            Address = address;
            IpAddress = ipAddress;
            DeviceID = deviceID;
            FirmwareVersion = firmwareVersion;
            FirmwareRevision = firmwareRevision;
        }

        protected bool Equals(ConnectedDevice other)
        {
            return Address == other.Address && DeviceID == other.DeviceID && string.Equals(IpAddress, other.IpAddress);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that equality compares, so equal devices hash alike;
            // e.g. address 3, DeviceID 1664 and a null IP give 3 + 3328 + 0 = 3331.
            return Address.GetHashCode() + 2 * DeviceID.GetHashCode() + 3 * (IpAddress != null ? IpAddress.GetHashCode() : 0);
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }
            ConnectedDevice other = obj as ConnectedDevice;
            if(other == (ConnectedDevice)null)
            {
                return false;
            }
            return Address == other.Address && DeviceID == other.DeviceID && string.Equals(IpAddress, other.IpAddress);
        }

        // Equals ==
        public static bool operator ==(ConnectedDevice a, ConnectedDevice b)
        {
            // Also covers both operands being null, which count as equal.
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }
            // The casts to object keep this null test from calling this operator again.
            if ((object)a == null || (object)b == null)
            {
                return false;
            }
            return a.Address == b.Address &&
                a.DeviceID == b.DeviceID &&
                a.IpAddress == b.IpAddress;
        }

        public static bool operator !=(ConnectedDevice a, ConnectedDevice b)
        {
            return !(a == b);
        }
    }
}
