/*
 * JSON item for a Modbus reply that keeps success as the text "true" or "false" and leaves values
 * out of the output when it is null.
 */
using System.Collections.Generic;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusResponseItem
    {
        public string key { get; set; }
        public int address { get; set; }
        public string success { get; set; }

        public void SetSuccess(bool success)
        {
            this.success = success ? "true" : "false";
        }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<int> values { get; set; }
    }
}
