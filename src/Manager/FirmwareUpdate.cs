namespace JALREREN.Electron.Wrapper.Manager
{
    public class FirmwareUpdate
    {
        private static FirmwareUpdate instance;

        public static FirmwareUpdate GetInstance()
        {
            return instance ?? (instance = new FirmwareUpdate());
        }

        /// <summary>
        /// While set, connection checks report Connected without asking the device.
        /// </summary>
        public bool LockConnectionStatusRequest { get; set; }
    }
}
