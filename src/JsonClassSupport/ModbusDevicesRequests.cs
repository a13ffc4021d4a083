/*
 * Describes a generic Modbus job for one device: how to reach it, its endianness, its bulk
 * lengths, and named register maps for reads, writes, preconditions and the pre and post steps.
 * ModbusRegister entries carry every number as text, and its hyphenated update-props names are
 * mapped to C# properties.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using JALREREN.Electron.Wrapper.Database;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusDeviceRequest
    {
        /// <summary>
        /// Every collection starts empty so callers can add to it without null checks. Newtonsoft's
        /// default handling adds into these existing instances, which for empty ones gives the same
        /// result as replacing them, but a JSON null still sets the property to null.
        /// connectionParameters is not created here and stays null until assigned.
        /// </summary>
        public ModbusDeviceRequest()
        {
            registers = new Dictionary<string, ModbusRegister>();
            values = new Dictionary<string, ModbusRegister>();
            preCommands = new List<string>();
            postCommands = new List<string>();
            resetCommands = new Dictionary<string, DeviceDoResetOffline>();
            precondition = new Dictionary<string, ModbusRegister>();
            preRequests = new Dictionary<string, ModbusRegister>();
            postRequests = new Dictionary<string, ModbusRegister>();
            errorsDescription = new Dictionary<string, string>();
        }

        /// <summary>
        /// No member of ModbusDeviceRequest has a JsonProperty attribute, so null values, including
        /// a null instanceId, are written out as null.
        /// </summary>
        public int? instanceId { get; set; }
        public string device_id { get; set; }
        public int device_address { get; set; }
        public string device_endianness { get; set; }
        public string bulkReadLength { get; set; }
        public string bulkWriteLength { get; set; }
        public connectionParameters connectionParameters { get; set; }
        public Dictionary<string, ModbusRegister> registers { get; set; }
        public Dictionary<string, ModbusRegister> values { get; set; }
        public List<string> preCommands { get; set; }
        public List<string> postCommands { get; set; }
        public Dictionary<string, DeviceDoResetOffline> resetCommands { get; set; }
        public Dictionary<string, string> errorsDescription { get; set; }
        public Dictionary<string, ModbusRegister> precondition { get; set; }
        public Dictionary<string, ModbusRegister> preRequests { get; set; }
        public Dictionary<string, ModbusRegister> postRequests { get; set; }
    }


    /// <summary>
    /// Only ipPort is nullable; a missing timeout reads as 0.
    /// </summary>
    public class connectionParameters
    {
        public int? ipPort { get; set; }
        public string parity { get; set; }
        public int timeout { get; set; }
        public string ipAddress { get; set; }
        public string address { get; set; }
    }

    public class ModbusRegister
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string format { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string length { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string count { get; set; }
        [JsonProperty("update-props", NullValueHandling = NullValueHandling.Ignore)]
        public string updateProps { get; set; }
        [JsonProperty("update-props-value", NullValueHandling = NullValueHandling.Ignore)]
        public string updatePropsValue { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string readCommand { get; set; }
        /// <summary>
        /// readSingle is a bool, so the ignore-null setting never drops it; it is always written as
        /// true or false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool readSingle { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tempConditionValue { get; set; }
    }
    
}
