/*
 * Reports one step of a wireless scan: the phase, whether a device was found and the current
 * address. It also carries details for that device: manufacturer, version, device index, RSSI, the
 * cripted flag and the device type.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class SiuWirelessScan
    {

        /// <summary>
        /// Every member except manufacturer and RSSI is an int or a bool, so those are always
        /// written. Only the two strings can be left out when null, and RSSI is held as text rather
        /// than as a number.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int scanPhase { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool found { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int currentAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int messageType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string manufacturer { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int version { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int deviceIndex { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string RSSI { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool cripted { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int deviceType { get; set; }

    }
}
