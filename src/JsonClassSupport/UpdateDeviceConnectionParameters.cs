/*
 * Request to change a device's connection settings. updatingProps is typed object, so Newtonsoft
 * fills it with JSON tokens rather than UpdatingProps, whose sole member is ipaddresstoupdate.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class UpdateConnectionParameters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int device_address { get; set; }
        
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object updatingProps { get; set; }
    }

    public class UpdatingProps
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ipaddresstoupdate { get; set; }
    }
}
