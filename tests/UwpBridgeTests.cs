using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.ModbusConnection;
using ModbusDevice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    /// <summary>
    /// Runs against the bridge stand-in (stubs/UwpBridge, started before the tests) and its
    /// settings; the meters behind it are the meter stand-in.
    /// </summary>
    public class UwpBridgeTests : HostTest
    {
        private static readonly JObject Bridge = JObject.Parse(File.ReadAllText(FindStubs("UwpBridge/bridge.json")));
        /// <summary>
        /// Static and started once, because its port can be bound only once per process; later
        /// constructors reuse it.
        /// </summary>
        private static MeterSimulator gateway;
        private readonly int meterPort;

        private static string FindStubs(string path)
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs", path);
        }

        public UwpBridgeTests()
        {
            // Drops any connection left by an earlier test so each scan starts unconnected.
            Modbus.GetInstance().CloseCurrentConnectionData();
            // Two meters on one port: unit 1 reads 1 (and unit 255 reads 5) on 127.0.0.2, unit 1 reads 2 on 127.0.0.3.
            MeterSimulator first = StartMeters(new Dictionary<string, object> { ["1"] = Meter(1), ["255"] = Meter(5) }, out _, "127.0.0.4");
            StartMeters(new Dictionary<string, object> { ["1"] = Meter(2) }, out meterPort, "127.0.0.3");
            first.ServeTcp("127.0.0.2", meterPort);
            if (gateway == null)
            {
                // Unit 248 has seven zeroed registers that an RTU scan writes its line settings
                // into; unit 249 is the meter behind the gateway and reads 42.
                var registers = Enumerable.Range(0, 7).ToDictionary(r => r.ToString(), r => (ushort)0);
                gateway = new MeterSimulator(JsonConvert.SerializeObject(new Dictionary<string, object> { ["248"] = new { registers }, ["249"] = Meter(42) }));
                gateway.ServeTcp(Constants.LocalhostIpAddress, (int)Bridge["gatewayPort"]);
            }
        }

        public override void Dispose()
        {
            Api("stop", new { Item1 = (string)Bridge["password"] });
            base.Dispose();
        }

        private static string Api(string action, object data)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (WebClient client = new WebClient())
                return client.DownloadString($"https://{Bridge["address"]}/engine/api/modbusbridge/{action}/read.php?data={Uri.EscapeDataString(JsonConvert.SerializeObject(data))}");
        }

        /// <summary>
        /// port and portTo give the address range. A null portTo scans a single address, and
        /// password and address override bridge.json for the refused cases.
        /// </summary>
        private object TcpScan(string to, bool isGateway = true, string password = null, string address = null) => new
        {
            deviceType = "UWP_BRIDGE",
            port = "127.0.0.2",
            portTo = to,
            ipPort = meterPort,
            isGateway,
            min_address = 1,
            max_address = 1,
            timeout = 500,
            uwpUserPort = (int)Bridge["sshPort"],
            password = password ?? (string)Bridge["password"],
            bridgeDevice = new { IpAddress = address ?? (string)Bridge["address"], MacAddress = (string)Bridge["info"]["mac"], Name = "bridge", Firmware = "1.3.0" },
        };

        private object RtuScan => new
        {
            deviceType = "UWP_BRIDGE",
            port = "COM3",
            baud_rate = 9600,
            parity = "E",
            stop_bits = 1,
            min_address = 3,
            max_address = 3,
            timeout = 500,
            uwpUserPort = (int)Bridge["sshPort"],
            password = (string)Bridge["password"],
            bridgeDevice = new { IpAddress = (string)Bridge["address"], MacAddress = (string)Bridge["info"]["mac"], Name = "bridge", Firmware = "1.3.0" },
        };

        /// <summary>Starts a bridge scan and waits for the status that ends it.</summary>
        private JToken Scan(object request)
        {
            // Cleared so the end check and Last() below see only this scan's pushes.
            lock (Pushed) Pushed.Clear();
            Assert.Equal(10, (int)Json(Invoke("ModbusConnect", request))["Status"]);
            // Waits up to 300 × 50 ms = 15 s. Every status from 40 up ends a scan: 40 when done,
            // 50, 60 and 70 when refused.
            for (int i = 0; i < 300 && !PushedNow.Select(JToken.Parse).Any(p => (int)p["Status"] >= 40); i++)
                Thread.Sleep(50);
            // The scan stores the devices it found after its last report.
            for (int i = 0; i < 40 && Connection.GetInstance().ConnectedDevices.Any(d => d.DatabaseId == 0); i++)
                Thread.Sleep(50);
            return PushedNow.Select(JToken.Parse).Last();
        }

        private int ReadFrom(int unit)
        {
            return (int)Json(Invoke("DeviceReadValues", new { device_address = unit, registers = new { a = new { address = "1000" } } }))[0]["value"];
        }

        [Fact]
        public void TcpScanStoresTheBridgeTheConnectionAndTheDevices()
        {
            JToken done = Scan(TcpScan("127.0.0.3"));

            Assert.Equal(40, (int)done["Status"]);
            Assert.Equal(2, (int)done["FoundedDevices"]);
            Database.Connection connection = Database.Connection.GetConnection((int)done["ConnectionId"]);
            ModbusConnectUwpBridgeTCPPreset(connection);
            JArray devices = (JArray)Json(Invoke("GetDevicesJSON", new { }));
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, devices.Select(d => (string)d["IpAddress"]));
            Database.Device row = new Database.Device();
            Assert.True(row.GetDevice((int)devices[1]["InstanceId"]));
            // For a bridge TCP device, Port holds the meter's IP and Speed its TCP port.
            Assert.Equal(new object[] { "127.0.0.3", meterPort, connection.ID }, new object[] { row.Port, row.Speed, row.ConnectionID });
            Assert.Equal((string)Bridge["info"]["mac"], row.BridgeDevice.MacAddress);
            Assert.Equal(row.BridgeID, row.BridgeDevice.ID);
            Assert.Equal(10, (int)Json(Invoke("CheckIsConnected"))["Status"]);

            JToken single = Scan(TcpScan(null, isGateway: false));
            Assert.Equal(1, (int)single["FoundedDevices"]);
            Assert.Equal(5, ReadFrom(255));
            // The second scan reuses the stored bridge, so its ID stays 1.
            Assert.Equal(1, Database.UwpBridge.GetBridge(row.BridgeID.Value).ID);
        }

        private static void ModbusConnectUwpBridgeTCPPreset(Database.Connection connection)
        {
            JsonClassSupport.ModbusConnectUwpBridgeTCP preset = Assert.IsType<JsonClassSupport.ModbusConnectUwpBridgeTCP>(connection.Preset);
            // The password is not kept in the stored preset.
            Assert.Equal("", preset.password);
            Assert.True(preset.isGateway);
            Assert.Equal(Database.ConnectionTypeEnum.UWP_Bridge, connection.ConnectionTypeID);
            Assert.Equal(2, connection.DevicesCount);
        }

        [Fact]
        public void RtuScanSetsTheBridgeLineAndFindsTheMeterBehindIt()
        {
            JToken done = Scan(RtuScan);

            Assert.Equal(40, (int)done["Status"]);
            // The exact values written to unit 248 pin down the line settings RtuScan sends.
            Assert.Equal(new ushort[] { 3, 7, 8, 2, 1, 500, 3 }, Enumerable.Range(0, 7).Select(r => gateway[248, r]));
            JToken device = Json(Invoke("GetDevicesJSON", new { }))[0];
            // The meter is reached at gateway unit 249 but shown under the scanned address 3.
            Assert.Equal(249, (int)device["Address"]);
            Assert.Equal(3, (int)device["ShowingAddress"]);
            Assert.Equal(42, ReadFrom(249));
            Assert.Equal(10, (int)Json(Invoke("CheckIsConnected"))["Status"]);
        }

        [Fact]
        public void RefusedScansEndWithTheirStatusAndStoreNothing()
        {
            Assert.Equal(50, (int)Scan(TcpScan("127.0.0.3", password: "wrong"))["Status"]);
            Assert.Equal(60, (int)Scan(TcpScan("127.0.0.3", address: "127.0.0.11"))["Status"]);
            // A freshly generated key, so the restarted bridge no longer accepts the host's own
            // key; that refusal is status 70.
            string otherKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(Generators.KeyGenerator.GenerateEd25519Key().PublicKey));
            Assert.Equal(1, (int)JToken.Parse(Api("start", new { Item1 = (string)Bridge["password"], Item2 = otherKey, Item3 = (int)Bridge["sshPort"] }))["status"]);
            Assert.Equal(70, (int)Scan(TcpScan("127.0.0.3"))["Status"]);

            // None of the three refused scans stored a connection or a bridge.
            Assert.Empty(Json(Invoke("GetRecentConnections", new { ShowInRecents = true, Limit = 10 })));
            Assert.Null(Database.UwpBridge.GetBridge(1));
        }

        [Fact]
        public void DoneKeepsWhatWasFoundAndAbortStoresNothing()
        {
            lock (Pushed) Pushed.Clear();
            Invoke("ModbusConnect", TcpScan("127.0.0.40"));
            for (int i = 0; i < 300 && PushedNow.Count < 4; i++)
                Thread.Sleep(50);
            Invoke("ModbusConnectUwpBridge_Done");
            for (int i = 0; i < 100 && !PushedNow.Select(JToken.Parse).Any(p => (int)p["Status"] == 40); i++)
                Thread.Sleep(50);
            JToken done = PushedNow.Select(JToken.Parse).Last();
            Assert.Equal(40, (int)done["Status"]);
            // Done ends the scan early with a progress below 100 and still stores the two devices
            // found so far.
            Assert.True((int)done["Progress"] < 100);
            Assert.Equal(2, (int)done["FoundedDevices"]);
            Assert.Equal(2, Json(Invoke("GetDevicesJSON", new { })).Count());

            lock (Pushed) Pushed.Clear();
            Invoke("ModbusConnect", TcpScan("127.0.0.40"));
            for (int i = 0; i < 300 && PushedNow.Count < 3; i++)
                Thread.Sleep(50);
            Invoke("ModbusConnectUwpBridge_Abort");
            // Nothing may be pushed after the abort, and only the connection from the Done scan
            // stays in the recents.
            int pushedAtAbort = PushedNow.Count;
            Thread.Sleep(1500);
            Assert.Equal(pushedAtAbort, PushedNow.Count);
            Assert.Single(Json(Invoke("GetRecentConnections", new { ShowInRecents = true, Limit = 10 })));
        }

        [Fact]
        public void SwitchReconnectAndUpdateThroughTheBridge()
        {
            Scan(TcpScan("127.0.0.3"));
            JArray devices = (JArray)Json(Invoke("GetDevicesJSON", new { }));
            QueryCallback switchedTcp = Invoke("SwitchToDevice", new { InstanceId = (int)devices[1]["InstanceId"] });
            Assert.Equal("{\"Ok\":true}", switchedTcp.Success ?? switchedTcp.ErrorMessage);
            Assert.Equal(2, ReadFrom(1));
            // An unknown instance ID is refused with this message.
            Assert.Equal("Internal error (dbData)", Invoke("SwitchToDevice", new { InstanceId = 99 }).ErrorMessage);

            Invoke("Reconnect");
            Assert.Equal(2, ReadFrom(1));
            // Changing the IP clears the device list and leaves no usable connection.
            Assert.Equal("Ip change executed", Invoke("UpdateConnectionParameters", new { device_address = 1, updatingProps = new { ipaddresstoupdate = "127.0.0.2" } }).Success);
            Assert.Empty(Json(Invoke("GetDevicesJSON", new { })));
            Assert.False(Modbus.GetInstance().ConnectionData.IsConnectionAvailable());

            Api("stop", new { Item1 = (string)Bridge["password"] });
            Modbus.GetInstance().CloseCurrentConnectionData();
            Scan(RtuScan);
            // Zeroed so that reading 3 after the switch proves the switch wrote the line settings
            // again.
            gateway[248, 0] = 0;
            JToken device = Json(Invoke("GetDevicesJSON", new { }))[0];
            QueryCallback switched = Invoke("SwitchToDevice", new { InstanceId = (int)device["InstanceId"] });
            Assert.Equal("{\"Ok\":true}", switched.Success ?? switched.ErrorMessage);
            Assert.Equal(3, gateway[248, 0]);
            Assert.Equal(42, ReadFrom(249));
        }

        [Fact]
        public void InfoDeviceDecryptsTheBridgeIdentity()
        {
            JToken info = Json(Invoke("InfoDevice", new { ipAddress = (string)Bridge["address"] }))["info"];

            Assert.Equal((string)Bridge["info"]["mac"], (string)info["mac"]);
            Assert.Equal((string)Bridge["info"]["fwrev"], (string)info["fwrev"]);
            // An address with no bridge behind it gives an error.
            Assert.True(Invoke("InfoDevice", new { ipAddress = "127.0.0.11" }).IsError);
        }
    }
}
