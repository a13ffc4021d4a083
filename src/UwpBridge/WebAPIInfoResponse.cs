/*
 * JSON shapes for responses from a device web API, read and written with Newtonsoft.Json.
 * WebAPIBaseResponse supplies a typed status and an error text, and the info and start responses
 * add device details or a gateway port.
 */
using Newtonsoft.Json;
using JALREREN.Electron.Wrapper.UwpBridge.Enumerators;

namespace JALREREN.Electron.Wrapper.UwpBridge
{
    public class WebAPIBaseResponse<T>
    {
        /// <summary>
        /// With Ignore, a null JSON value is skipped on reading, so a value-type status keeps its
        /// default instead of failing; on writing, null members are left out.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public T status { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string error { get; set; }
    }

    public class WebAPIInfoResponse : WebAPIBaseResponse<PING_STATUS>
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public WebAPIInfo info { get; set; }

    }

    public class WebAPIInfo
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DEVICE_ENUM device { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string devicename { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string fwrev { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string mac { get; set; }
    }
    
    public class WebAPIStartResponse : WebAPIBaseResponse<START_STATUS>
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int gatewayport { get; set; }
    }
}
