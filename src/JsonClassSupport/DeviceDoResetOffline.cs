/*
 * Bundles a numeric device address with string id, reset address, value and expect fields and the
 * only10xFunction flag.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class DeviceDoResetOffline
    {
        /// <summary>
        /// Ignore only affects null values, and int and bool are never null. So device_address and
        /// only10xFunction are always written, defaulting to 0 and false when not given.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int device_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string reset_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string expect { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool only10xFunction { get; set; }
    }
}
