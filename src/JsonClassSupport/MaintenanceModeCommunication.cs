/*
 * Defines the request and response shapes for a maintenance procedure over a serial Modbus link. A
 * request bundles instrument descriptions, serial connection settings, a resistance value and a
 * meter serial number. A response reports firmware, identity and cable loss counters for one
 * meter. ConnectionStatus pairs a status enum with a message and a check flag. ConnectionParams
 * turns its parity word into a one-letter code through GetParity.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using JALREREN.Electron.Wrapper.ModbusConnection;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    /// <summary>
    /// No JSON attributes apply here, so a null Message is written as null rather than left out.
    /// </summary>
    public class ConnectionStatus
    {
        public ConnectionStatusEnum Status { get; set; }
        public string Message { get; set; }
        public bool IsToCheck { get; set; }


    }

    public class MaintenanceModeRequestItem
    {
        /// <summary>
        /// Starts both members non-null, so a request built in code can be filled without first
        /// creating the list or the settings object.
        /// </summary>
        public MaintenanceModeRequestItem()
        {
            this.instrumentsList = new List<CableLossInstrument>();
            this.connectionParams = new ConnectionParams();
        }

        /// <summary>
        /// A JSON null here is ignored, so the empty list from the constructor survives. When items
        /// are present, Json.NET's default object creation handling adds them to that existing
        /// list.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<CableLossInstrument> instrumentsList { get; set; }
        /// <summary>
        /// This member has no ignore setting, so an explicit null in the input replaces the
        /// instance made by the constructor.
        /// </summary>
        public ConnectionParams connectionParams { get; set; }

        /// <summary>
        /// Written even when zero, because it is a decimal and Ignore only skips nulls.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal resistanceValue { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterSerialNumber { get; set; }
    }

    /// <summary>
    /// Register addresses are kept as strings and calmetoCode as an int. The class holds no logic,
    /// so turning these strings into numbers happens wherever they are used.
    /// </summary>
    public class CableLossInstrument
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string activateMaintenanceModeCommandAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string additionalDisplayInfo { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string deviceName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string endianness { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int calmetoCode { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string newCableLossValueAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string numberRowDataloggerStartAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string timestampSyncCommandAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string firmwareRevisionAddress { get; set; }

        /// <summary>
        /// A nested object giving the serial number's register address, its length and its data
        /// encoding. The firmware revision, by contrast, has its address and encoding as two flat
        /// strings.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SerialNumberObj serialNumber { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string cableLossValueAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string firmwareRevisionDataEncoding { get; set; }

        /// <summary>
        /// Always written because it is a bool. The response item carries a field of the same name.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool hideCableLossEntry { get; set; }

    }
    
    public class SerialNumberObj
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string address { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int length { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dataEncoding { get; set; }
    }

    public class ConnectionParams
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int address { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int baudRate { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parity { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string selectedPort { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int stopBits { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int timeout { get; set; }
        /// <summary>
        /// Maps the exact words odd and even to O and E. Anything else falls through to N, because
        /// the comparison is case sensitive. For example, null, none or Odd all give N.
        /// </summary>
        public string GetParity()
        {
            if (this.parity == "odd")
                return "O";
            else if (this.parity == "even")
                return "E";
            else
                return "N";
        }
    }
    
    /// <summary>
    /// Only the five string members can be left out of serialized output. The bools, ints and
    /// decimal are value types and are always written.
    /// </summary>
    public class MaintenanceModeResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool maintenanceProcedureExecuted { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterFwRevision { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int meterAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterModel { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterPartNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int cableLossUsedOccurrence { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int cableLossTotalOccurrence { get; set; }

        /// <summary>
        /// A decimal keeps the cable loss exact, unlike the int CableLossValue on a data logger
        /// entry.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal cableLossCurrentValue { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string meterSerialNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool hideCableLossEntry { get; set; }
    }
}
