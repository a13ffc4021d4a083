/*
 * Carries a device reset request: address, id, reset address, data to send and the reply expected.
 * Null strings are omitted from JSON, while the int and bool members are always written, as 0 or
 * false when unset.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class DeviceDoReset
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int device_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string reset_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string send { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string expect { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool only10xFunction { get; set; }
    }
}
