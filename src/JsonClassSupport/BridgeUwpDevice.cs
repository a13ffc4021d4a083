/*
 * Decides whether a bridge's firmware version string meets the minimum in
 * Constants.UwpBridgeMinFirmware; the firmware-taking constructor runs the check once and stores
 * the answer in SupportUwpBridgeFeature.
 */
using Newtonsoft.Json;
using System;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class BridgeUwpDevice : Database.UwpBridge
    {
        public BridgeUwpDevice()
        {
        }

        /// <summary>
        /// Null or empty firmware skips the check, so SupportUwpBridgeFeature stays false.
        /// </summary>
        public BridgeUwpDevice(string firmware)
        {
            Firmware = firmware;

            if (!string.IsNullOrEmpty(Firmware))
            {
                CheckUwpBridgeSupport();
            }
        }

        public bool SupportUwpBridgeFeature { get; private set; }

        private void CheckUwpBridgeSupport()
        {
            SupportUwpBridgeFeature = CheckUwpBridgeSupport(Firmware);
        }

        /// <summary>
        /// Compares the dot-separated numeric segments left to right and stops at the first unequal
        /// pair. If the minimum were 2.5, "2.4.9" fails at 4&lt;5 and "3.0" passes at 3&gt;2.
        /// Segments that don't parse are skipped. A null input, or one with fewer segments than the
        /// minimum, throws inside the try and yields false.
        /// </summary>
        public static bool CheckUwpBridgeSupport(string toCheckFirmwareVersion)
        {
            bool result = true;
            try
            {
                string[] versionArray = Constants.UwpBridgeMinFirmware.Split('.');
                string[] firmwareArray = toCheckFirmwareVersion.Split('.');
                for (int i = 0; i < versionArray.Length; i++)
                {
                    if (int.TryParse(versionArray[i], out int version) && int.TryParse(firmwareArray[i], out int firmware))
                    {
                        if (firmware < version)
                        {
                            result = false;
                        }

                        if (firmware != version)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }
    }
}
