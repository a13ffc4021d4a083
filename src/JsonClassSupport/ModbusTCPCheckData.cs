/*
 * Describes connection settings for a scan over an address range: a port, an IP port number, a
 * timeout, a parity string and minimum and maximum addresses, plus a list of devices to write.
 * WriteDevices holds each device's instance id, identity code, name, endianness, series, address,
 * IP address and firmware numbers. DeviceConnectionParameters extends it with its own IP port,
 * timeout and parity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusTCPCheckData
    {
        private string _port;
        /// <summary>
        /// Starts devicesToWrite as an empty list. A JSON null for it is ignored, so the list stays
        /// non-null after deserialization.
        /// </summary>
        public ModbusTCPCheckData()
        {
            this.devicesToWrite = new List<WriteDevices>();
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string port
        {
            // Removes the \\.\ prefix on every read, as ModbusAutoConnect does, so \\.\COM3 reads
            // as COM3. Json.NET serializes through this getter, so the prefix is also dropped from
            // written JSON.
            get
            {
                if (!string.IsNullOrEmpty(this._port))
                    return this._port.ToString().Replace(@"\\.\", "");
                return this._port;
            }
            set
            {
                this._port = value;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int ipPort { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int timeout { get; set; }

        /// <summary>
        /// Both bounds are ints, so each is always written. The class stores them as given, and any
        /// ordering between them is left to the code that reads them.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int min_address { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int max_address { get; set; }

        /// <summary>
        /// Parity is kept as free text here. ConnectionParams in the maintenance types maps odd and
        /// even to letters, but this class does no such mapping.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parity { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<WriteDevices> devicesToWrite { get; set; }
    }

    public class WriteDevices
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int instanceId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int deviceIDCode { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string deviceName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string endianness { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string series { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int address { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ipAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int firmwareVersion { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int firmwareRevision { get; set; }
    }

    /// <summary>
    /// Inherits every WriteDevices member and adds ipPort, timeout and parity. One object then
    /// carries both a device's identity and the connection settings that ModbusTCPCheckData
    /// otherwise holds once for the whole list.
    /// </summary>
    public class DeviceConnectionParameters : WriteDevices
    {

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int ipPort { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int timeout { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parity { get; set; }
    }
}
