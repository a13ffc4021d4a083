/*
 * Carries a firmware update request for one device: address, id, firmware file path, connection
 * type and access code, under the same JSON names as FwUpdate. Null strings are omitted.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class Em24e1FwUpdate
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int device_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string filePath { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string connectionType { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string accessCode { get; set; }
    }
}
