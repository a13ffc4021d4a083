/*
 * Payload for saving a connection's id, port, baud rate and device count. Port and baud rate are
 * strings omitted when null, while the two ints are always written.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class SaveConnectionInfo
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string port { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string baud_rate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int devicesCount { get; set; }
    }
}
