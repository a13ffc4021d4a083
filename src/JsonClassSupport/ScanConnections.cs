/*
 * Defines the JSON settings for opening or scanning Modbus links: a shared base, serial, TCP and
 * combined forms, and bridge variants that add bridge credentials. It also defines status reports
 * carrying progress and found-device counts. Each status subclass stamps its own ConnectionType
 * when constructed, so code holding a ModbusConnectStatus can branch on that field.
 */
using Newtonsoft.Json;
using NModbus;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class ModbusConnectBase
    {
        private string _port;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string port { get => !string.IsNullOrEmpty(_port) ? _port.ToString().Replace("\\\\.\\", "") : _port; set => _port = value; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int timeout { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int address { get; set; }
        /// <summary>
        /// The address bounds are plain ints, so zero is a valid value and is always serialized.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int min_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int max_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool isTcpBridgeEnabled { get; set; }
    }

    public class ModbusConnectRTU : ModbusConnectBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int baud_rate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parity { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int stop_bits { get; set; }
    }

    public class ModbusConnectTCP : ModbusConnectBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int ipPort { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool isGateway { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string portTo { get; set; }
    }

    /// <summary>
    /// Combines the serial fields of ModbusConnectRTU with the ipPort of ModbusConnectTCP in one
    /// flat shape, without deriving from either.
    /// </summary>
    public class ModbusConnectGeneral : ModbusConnectBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int baud_rate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string parity { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int stop_bits { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int ipPort { get; set; }
    }

    /// <summary>
    /// Newtonsoft builds bridgeDevice through its parameterless constructor, so the firmware check
    /// does not run while reading JSON. SupportUwpBridgeFeature has a private setter, so it is not
    /// set from the payload. Username and password are omitted only when null.
    /// </summary>
    public class ModbusConnectUwpBridgeRTU : ModbusConnectRTU, IModbusConnectUwpBridgeBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BridgeUwpDevice bridgeDevice { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string username { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string password { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int uwpUserPort { get; set; }
    }

    /// <summary>
    /// Same bridge members as ModbusConnectUwpBridgeRTU, over the TCP settings.
    /// </summary>
    public class ModbusConnectUwpBridgeTCP : ModbusConnectTCP, IModbusConnectUwpBridgeBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public BridgeUwpDevice bridgeDevice { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string username { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string password { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int uwpUserPort { get; set; }
    }

    /// <summary>
    /// Nullable members let a report leave a count, address or connection id unset; with no
    /// JsonProperty attributes, those nulls are still serialized.
    /// </summary>
    public abstract class ModbusConnectStatus
    {
        public int? FoundedDevices { get; set; }
        public int Progress { get; set; }
        public ModbusConnectStatusEnum Status { get; set; }
        public ModbusConnectTypeEnum ConnectionType { get; set; }
        public int? Address { get; set; }
        public int? ConnectionId { get; set; }
    }

    public class ModbusConnectStatusTCP : ModbusConnectStatus
    {
        public string CurrentIpAddress { get; set; }
        public string MinIpAddress { get; set; }
        public string MaxIpAddress { get; set; }
        public int Port { get; set; }
        public ModbusConnectStatusTCP()
        {
            ConnectionType = ModbusConnectTypeEnum.TCP;
        }
    }

    public class ModbusConnectStatusRTU : ModbusConnectStatus
    {
        public string Port { get; set; }
        public int? BaudRate { get; set; }
        public string Parity { get; set; }
        public int? StopBits { get; set; }

        public ModbusConnectStatusRTU()
        {
            ConnectionType = ModbusConnectTypeEnum.RTU;
        }
    }
}
