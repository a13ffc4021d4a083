/*
 * Request body for updating a device's firmware from a file path over a named connection type with
 * an access code. device_address is always written, while null string fields are left out of the
 * JSON.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class FwUpdate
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
