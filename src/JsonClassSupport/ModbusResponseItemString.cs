/*
 * Extends ModbusResponseItem with a string value that is omitted from JSON when null.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusResponseItemString : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }
    }
}
