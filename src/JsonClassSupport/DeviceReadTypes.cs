/*
 * Defines a request for reading records from a device's database, plus typed variants of a Modbus
 * response item; each variant adds one nullable value whose type fixes the range a JSON number may
 * take.
 */
using Newtonsoft.Json;
using System;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    /// <summary>
    /// File, record, length and count are plain ints, so they are serialized even when zero; only a
    /// null device_id is dropped.
    /// </summary>
    public class WM40DatabaseDownload
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_id { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int device_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int file { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int record { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int length { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int extra_length { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int records_number { get; set; }
    }

    /// <summary>
    /// An item whose value is null has no value key in the output. UInt64 can hold values above
    /// Int64.MaxValue that the signed variant cannot.
    /// </summary>
    public class ModbusResponseItemUInt64 : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public UInt64? value { get; set; }
    }

    public class ModbusResponseItemInt64 : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Int64? value { get; set; }
    }

    public class ModbusResponseItemUInt : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public UInt32? value { get; set; }
    }

    public class ModbusResponseItemInt : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Int32? value { get; set; }
    }

    /// <summary>
    /// Float items keep their value as a double.
    /// </summary>
    public class ModbusResponseItemFloat : ModbusResponseItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? value { get; set; }
    }
}
