using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALREREN.Electron.Wrapper.DllWrapper;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.ModbusConnection;

namespace JALREREN.Electron.Wrapper
{
    /// <summary>
    /// The class the host (Electron through edge-js) calls. Each query names a command, which is the
    /// handler it runs, with its JSON request and a payload that receives the pushed results.
    /// </summary>
    public class CefQueryWrapper
    {
        /// <summary>
        /// Set by SiuMbm to release a query that waits for a scan step.
        /// </summary>
        public AutoResetEvent Waiter { get; } = new AutoResetEvent(false);

        public CefQueryWrapper()
        {
            Manager.Database.GetInstance();
            SiuMbm.GetInstance(this);
        }

        /// <summary>
        /// Called by edge-js with an object carrying command, request (JSON text, may be absent)
        /// and payload.
        /// </summary>
        public Task<object> Invoke(object input)
        {
            IDictionary<string, object> query = (IDictionary<string, object>)input;
            string command = query.TryGetValue("command", out object name) ? name as string : null;
            string request = query.TryGetValue("request", out object text) ? text as string : null;
            object payload = query.TryGetValue("payload", out object callback) ? callback : null;
            return Task.Run(() => (object)Query(command, string.IsNullOrEmpty(request) ? new JObject() : JObject.Parse(request), payload));
        }

        private QueryCallback Query(string command, JObject request, object payload)
        {
            QueryCallback result = new QueryCallback();
            Modbus modbus = Modbus.GetInstance();
            Manager.Connection connection = Manager.Connection.GetInstance();
            SiuMbm siuMbm = SiuMbm.GetInstance(this);
            switch (command)
            {
                case "ModbusConnect":
                    modbus.ModbusConnect(ref result, GetDeviceType(request), request, ref payload);
                    break;
                case "ModbusTCPCheck":
                    modbus.ModbusTCPCheck(ref result, GetDeviceType(request), request, ref payload);
                    break;
                case "ModbusConnectUwpBridge_Abort":
                    modbus.ModbusConnectUwpBridge_Abort();
                    break;
                case "ModbusConnectUwpBridge_Done":
                    modbus.ModbusConnectUwpBridge_Done();
                    break;
                case "SwitchToDevice":
                    modbus.SwitchToDevice(ref result, request.ToObject<JsonClassSupport.ConnectedDevice>());
                    break;
                case "Reconnect":
                    modbus.Reconnect();
                    result.Success = JsonConvert.SerializeObject(connection.GetStatus());
                    break;
                case "TestLoraConnection":
                    modbus.TestLoraConnection(ref result);
                    break;
                case "DeviceReadValues":
                    modbus.DeviceReadValues(ref result, request);
                    break;
                case "DeviceReadDatabaseRecords":
                    modbus.DeviceReadDatabaseRecords(ref result, request);
                    break;
                case "DeviceDoReset":
                    modbus.DeviceDoReset(ref result, request);
                    break;
                case "UpdateConnectionParameters":
                    modbus.UpdateConnectionParameters(ref result, request);
                    break;
                case "DeviceApplySettings":
                    modbus.DeviceApplySettings(ref result, request);
                    break;
                case "DeviceApplyOfflineSettings":
                    modbus.DeviceApplyOfflineSettings(ref result, request);
                    break;
                case "DeviceApplyOfflineConfig":
                    modbus.DeviceApplyOfflineConfig(ref result, request);
                    break;
                case "ManualConnectDone":
                    modbus.ManualConnectDone(ref result);
                    break;
                case "ManualConnectQueryStatus":
                    modbus.ManualConnectQueryStatus(ref result, ref payload);
                    break;
                case "ManualConnectCancel":
                    modbus.ManualConnectCancel(ref result);
                    break;
                case "ModbusAutoConnect":
                    modbus.ModbusAutoConnect(ref result, request);
                    break;
                case "ModbusAutoConnectStatus":
                    modbus.ModbusAutoConnectStatus(ref result);
                    break;
                case "ModbusAutoConnectStop":
                    modbus.ModbusAutoConnectStop(ref result);
                    break;
                case "GetDevicesJSON":
                    result.Success = connection.GetDevicesJSON((bool?)request["onlyLora"] ?? false);
                    break;
                case "GetStatus":
                    result.Success = JsonConvert.SerializeObject(connection.GetStatus(ref payload));
                    break;
                case "CheckIsConnected":
                    connection.CheckIsConnected();
                    result.Success = JsonConvert.SerializeObject(connection.GetStatus());
                    break;
                case "StopCheckConnectionStatusThread":
                    connection.StopCheckConnectionStatusThread();
                    break;
                case "GetRecentConnections":
                    RecentConnectionsFilters filters = request.ToObject<RecentConnectionsFilters>();
                    result.Success = JsonConvert.SerializeObject(Wrapper.Database.Connection.GetRecentConnections(filters.ShowInRecents, filters.OrderAsc, filters.Limit));
                    break;
                case "DeleteAllConnections":
                    result.Success = JsonConvert.SerializeObject(Wrapper.Database.Connection.DeleteAllConnections());
                    break;
                case "GetReadings":
                    result.Success = JsonConvert.SerializeObject(Wrapper.Database.Reading.GetReadings(request.ToObject<RecordingsReadingsFilters>().variableId));
                    break;
                case "InfoDevice":
                    UwpBridge.WebAPIInfoResponse info = ConnectionUWPBridgeBase.InfoDevice(ref result, (string)request["ipAddress"]);
                    if (info == null)
                    {
                        result.SetError(QueryCallback.CodeEnum.Error, "No answer from the bridge");
                    }
                    else
                    {
                        result.Success = JsonConvert.SerializeObject(info);
                    }
                    break;
                case "WiredScan":
                    Waiter.Reset();
                    siuMbm.Update_Wired_Scan_Payload = payload;
                    siuMbm.WiredScan(ref result, request["scanSettings"].ToObject<SiuMbm.TMBusScanInData>(), ScanFile(request), false, SiuMbm.DeviceNameToType((string)request["deviceName"] ?? ""));
                    if (!result.IsError)
                    {
                        Waiter.WaitOne();
                    }
                    break;
                case "WirelessScan":
                    siuMbm.Update_Wireless_Scan_Payload = payload;
                    siuMbm.WirelessScan(ref result, request["scanSettings"].ToObject<SiuMbm.TMBusWScanInData>(), ScanFile(request), true, SiuMbm.DeviceNameToType((string)request["deviceName"] ?? ""));
                    break;
                case "SetWirelessScanTimer":
                    siuMbm.SetWirelessScanTimer((bool)request["enabled"]);
                    break;
                default:
                    result.SetError(QueryCallback.CodeEnum.NotFound, "Unknown command: " + command);
                    break;
            }
            if (result.Success == null && !result.IsError)
            {
                result.Success = "Ok";
            }
            return result;
        }

        private static Modbus.DeviceType GetDeviceType(JObject request)
        {
            string deviceType = (string)request["deviceType"];
            return string.IsNullOrEmpty(deviceType) ? Modbus.DeviceType.GENERIC : (Modbus.DeviceType)Enum.Parse(typeof(Modbus.DeviceType), deviceType);
        }

        private static string ScanFile(JObject request)
        {
            return System.IO.Path.Combine(SiuMbm.GetOrCreateWorkingDirectory(), (string)request["scanFile"] ?? "scan.xml");
        }
    }
}
