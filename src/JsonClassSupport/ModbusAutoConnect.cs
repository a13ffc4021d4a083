/*
 * Carries the choices for an automatic Modbus connection: a port name, the isOptoprog flag and a
 * connection type string.
 */
using System;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusAutoConnect
    {

        private string _port;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string port
        {
            // Strips every occurrence of the Windows device prefix \\.\ on read, so a stored
            // \\.\COM10 comes back as COM10. Null or empty values pass through, and the setter
            // keeps the raw text.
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
        public bool isOptoprog { get; set; }
        public string connectionType { get; set; }
    }


}
