/*
 * Shared enums for export data kinds, scan status and save formats, plus an interface carrying the
 * bridge login fields of a Modbus connection request.
 */
namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public enum ExcelFileCreatorDataType
    {
        Database_WM50 = 10,
 
        Database_Generic = 20,
 
    }

    /// <summary>
    /// Implementers supply the bridge device and its credentials; Newtonsoft.Json leaves null
    /// members out when serializing.
    /// </summary>
    public interface IModbusConnectUwpBridgeBase
    {

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        BridgeUwpDevice bridgeDevice { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string username { get; set; }

        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        string password { get; set; }

        /// <summary>
        /// NullValueHandling cannot apply to a non-nullable int, so uwpUserPort is always written,
        /// as 0 when unset.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        int uwpUserPort { get; set; }
    }

    /// <summary>
    /// Values step by ten, and Ready is zero, so a default status reads as Ready.
    /// </summary>
    public enum ModbusConnectStatusEnum
    {
        Ready = 0,

        Initializing = 10,
        Scanning = 20,
        Error = 30,

        ScanCompleted = 40,
        Unauthorized = 50,
        Unavailable = 60,
        BridgeBusy = 70,
        ScanAborted = 80,
    }

    public enum SaveTypeEnum
    {
        dat = 10,
        xml = 20,
        csv = 30,
        writeContent = 40,
        base64 = 50,
        byteArray = 60
    }
}
