/*
 * Defines the request for reading a DC meter's data logger and the response that reports the
 * results. The request names the device by instance id, device id, address and endianness, and
 * gives bulk read and write lengths as strings. Through DataLoggerInfo it also points to the
 * registers for the row counts, the cable loss value and the first row, plus a named map of fields
 * that lays out each row. The response gathers CableLossEntry rows with the used and available
 * entry counts and the current cable loss.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusDcMeterDataLoggerRequest
    {
        /// <summary>
        /// Creates registers up front, so the nested address block is never null on a new request.
        /// None of this class's members carry JSON attributes, so nulls are written out as null.
        /// </summary>
        public ModbusDcMeterDataLoggerRequest()
        {
            this.registers = new DataLoggerInfo();
        }

        /// <summary>
        /// Nullable, so an absent instance id stays null instead of becoming zero.
        /// </summary>
        public int? instanceId { get; set; }
        public string device_id { get; set; }

        public int device_address { get; set; }

        public string device_endianness { get; set; }

        /// <summary>
        /// Both lengths are strings here, while device_address is an int.
        /// </summary>
        public string bulkReadLength { get; set; }
        public string bulkWriteLength { get; set; }

        public DataLoggerInfo registers { get; set; }
        
    }

    public class DataLoggerInfo
    {

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string numberOfRowAlreadyUsedAddress { get; set; }
 
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string numberOfRowCableLossOccurrencesAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string cableLossValueAddress { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dataloggerStartRow { get; set; }

        /// <summary>
        /// The only int in this block, so it is always written. The start row address beside it is
        /// a string.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int dataloggerStartRowLenght { get; set; }

        /// <summary>
        /// Keyed by field name. Each DataLoggerField gives an offset, a format string and a length
        /// string for one value within a row. A null map is written as null, since no ignore
        /// setting applies.
        /// </summary>
        public Dictionary<string, DataLoggerField> dataRowStruct { get; set; }
    }

    public class DataLoggerField
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int offset { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string format { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string length { get; set; }


    }

    public class ModbusDcMeterDataLoggerResponse
    {
        public ModbusDcMeterDataLoggerResponse()
        {
            // Starts with an empty list so entries can be added straight away. Without an ignore
            // setting, a JSON null would replace it.
            this.CableLossData = new List<CableLossEntry>();
        }
        public List<CableLossEntry> CableLossData { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int EntryAlreadyUsed { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int AvailableCableLossEntry { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public decimal CurrentCableLoss { get; set; }
    }

    public class CableLossEntry
    {
        /// <summary>
        /// Every member is nullable and omitted when null, so a serialized entry shows only the
        /// values that were set. CableLossValue is the one signed member, and Timestamp and both
        /// energy counters use 64-bit unsigned storage.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? RecordId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? DataLoggerField { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ulong? Timestamp { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ulong? KwhPositive { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ulong? KwhNegative { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? CableLossValue { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint? CrcValue { get; set; }
    }
    
}
