/*
 * Defines JSON shapes for spreadsheet output. A generic request carries a target path, a data
 * type, lists of sheet data and sheet names, and a temp file path. Two containers lay out rows of
 * cells, and a single add-data message carries its payload as a string with an init flag and a
 * sheet number.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    /// <summary>
    /// T is the element type of sheetDatas and has no constraint, so any class that Json.NET can
    /// map may fill it.
    /// </summary>
    public class ExcelFileCreator<T>
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string path { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ExcelFileCreatorDataType dataType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<T> sheetDatas { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> sheetNames { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string dbSourceTempFilePath { get; set; }
    }

    /// <summary>
    /// Each row is a list of bare strings, whereas Database_Generic_Data wraps every cell in an
    /// object with a value property.
    /// </summary>
    public class Database_WM50_Data
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<List<string>> data { get; set; }
    }

    public class Database_Generic_Data
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<List<Database_Generic_DataItem>> data { get; set; }
    }

    public class Database_Generic_DataItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }
    }

    public class ExcelFileCreator_AddData
    {
        /// <summary>
        /// Holds the payload as one string, unlike the typed sheetDatas list on
        /// ExcelFileCreator&lt;T&gt;. Init and sheetNumber are value types, so they are always
        /// written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string data { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ExcelFileCreatorDataType dataType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool init { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int sheetNumber { get; set; }
    }
}
