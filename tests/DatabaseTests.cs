using System.Data.SQLite;
using System.Linq;
using Dapper;
using JALREREN.Electron.Wrapper.Database;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    public class DatabaseTests : HostTest
    {
        private static void Execute(string sql, object parameters)
        {
            // Writes straight to the database file, bypassing the classes under test.
            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
                connection.Execute(sql, parameters);
        }

        [Fact]
        public void ConnectionsComeBackWithTheirPresetType()
        {
            // This TCP connection is saved with PortTo set but comes back with PortTo null and
            // LoraPortName "NoLora". The RTU one keeps both values.
            Database.Connection tcp = new Database.Connection { Port = "10.0.0.1", PortTo = "10.0.0.1", ConnectionTypeID = ConnectionTypeEnum.UWP_Bridge, Preset = new ModbusConnectUwpBridgeTCP { isGateway = true, ipPort = 502, bridgeDevice = new BridgeUwpDevice { MacAddress = "AA" } } };
            Database.Connection rtu = new Database.Connection { Port = "10.0.0.2", PortTo = "10.0.0.9", LoraPortName = "COM4", Preset = new ModbusConnectUwpBridgeRTU { baud_rate = 9600 } };
            Assert.True(tcp.SaveConnection());
            Assert.True(rtu.SaveConnection());

            Database.Connection tcpBack = Database.Connection.GetConnection(tcp.ID);
            Database.Connection rtuBack = Database.Connection.GetConnection(rtu.ID);

            // The preset comes back as its own concrete type, nested bridgeDevice included.
            Assert.Equal(502, Assert.IsType<ModbusConnectUwpBridgeTCP>(tcpBack.Preset).ipPort);
            Assert.Equal("AA", ((ModbusConnectUwpBridgeTCP)tcpBack.Preset).bridgeDevice.MacAddress);
            Assert.Null(tcpBack.PortTo);
            Assert.Equal("NoLora", tcpBack.LoraPortName);
            Assert.Equal(ConnectionTypeEnum.UWP_Bridge, tcpBack.ConnectionTypeID);
            Assert.Equal(9600, Assert.IsType<ModbusConnectUwpBridgeRTU>(rtuBack.Preset).baud_rate);
            Assert.Equal("10.0.0.9", rtuBack.PortTo);
            Assert.Equal("COM4", rtuBack.LoraPortName);
            // An unknown ID gives null, not an exception.
            Assert.Null(Database.Connection.GetConnection(99));
        }

        [Fact]
        public void RecentConnectionsAndDeleteAllThroughTheStart()
        {
            // The rows get IDs 1 to 5 in this order. Rows 1, 2 and 4 show in recents, and rows 1
            // and 5 are favourites.
            foreach (var (show, fav) in new[] { (true, true), (true, false), (false, false), (true, false), (false, true) })
                new Database.Connection { Port = "p", ShowInRecents = show, IsFav = fav, ConnectionTypeID = ConnectionTypeEnum.TCP }.SaveConnection();

            JArray recent = (JArray)Json(Invoke("GetRecentConnections", new { ShowInRecents = true, OrderAsc = false, Limit = 3 }));
            // Rows 3..5 are the newest three; of those 4 shows in recents; favourites 1 and 5 are added.
            Assert.Equal(new[] { 5, 4, 1 }, recent.Select(c => (int)c["ID"]));
            // Ascending with Limit 2 takes rows 1 and 2 and then adds favourite 5. The limit does
            // not cap favourites, and the result still comes newest first.
            JArray oldest = (JArray)Json(Invoke("GetRecentConnections", new { ShowInRecents = true, OrderAsc = true, Limit = 2 }));
            Assert.Equal(new[] { 5, 2, 1 }, oldest.Select(c => (int)c["ID"]));

            // Success is the string "true", not a boolean.
            Assert.Equal("true", Invoke("DeleteAllConnections").Success);
            Assert.Empty(Json(Invoke("GetRecentConnections", new { ShowInRecents = true, Limit = 10 })));
        }

        [Fact]
        public void DevicesAreStoredWithTheirBridgeAndConnection()
        {
            Database.UwpBridge bridge = new Database.UwpBridge { Name = "bridge", MacAddress = "00:11", IpAddress = "10.0.0.5", Firmware = "1.2.0" };
            Assert.True(bridge.StoreBridge());
            Database.Connection connection = new Database.Connection { Port = "10.0.0.5" };
            connection.SaveConnection();
            Database.Device bridged = new Database.Device { DeviceTypeID = DeviceTypeIDEnum.Bridged_UWP_Device, BridgeID = bridge.ID, ConnectionID = connection.ID, Address = 4, Port = "127.0.0.2", Speed = 502 };
            Database.Device temporary = new Database.Device { Address = 7, Port = "COM1", Parity = "E", StopBits = 1 };
            Assert.True(bridged.InsertDevice());
            Assert.True(temporary.InsertDevice());

            Database.Device back = new Database.Device();
            Assert.True(back.GetDevice(bridged.ID));
            Assert.Equal(new object[] { DeviceTypeIDEnum.Bridged_UWP_Device, 4, "127.0.0.2", 502 }, new object[] { back.DeviceTypeID, back.Address, back.Port, back.Speed });
            Assert.Equal("00:11", back.BridgeDevice.MacAddress);
            Assert.Equal(bridge.ID, back.BridgeDevice.ID);
            Assert.Equal("10.0.0.5", back.Connection.Port);
            // GetOnlyDeviceData loads by the ID already set on the object, not by an argument.
            Database.Device plain = new Database.Device { ID = temporary.ID };
            Assert.True(plain.GetOnlyDeviceData());
            Assert.Equal(new object[] { 7, "COM1", "E", 1 }, new object[] { plain.Address, plain.Port, plain.Parity, plain.StopBits });
            Assert.False(new Database.Device().GetDevice(99));

            plain.Address = 8;
            plain.Speed = 19200;
            Assert.True(Database.Device.UpdateDeviceConnectionParameters(plain));
            // The same object is reloaded, so its earlier bridge must not survive. The null check
            // at the end proves GetDevice resets BridgeDevice.
            Assert.True(back.GetDevice(temporary.ID));
            Assert.Equal(new object[] { 8, 19200 }, new object[] { back.Address, back.Speed });
            Assert.Null(back.BridgeDevice);

            Assert.True(Database.Device.DeleteTempConnections());
            Assert.False(new Database.Device().GetDevice(temporary.ID));
            Assert.True(Database.Device.DeleteByBridgeConnection(bridge.ID));
            Assert.False(new Database.Device().GetDevice(bridged.ID));
        }

        [Fact]
        public void BridgesAreStoredByMacAddress()
        {
            Database.UwpBridge first = new Database.UwpBridge { Name = "one", MacAddress = "00:11", IpAddress = "10.0.0.5", Firmware = "1.2.0", IsDhcp = true };
            Database.UwpBridge other = new Database.UwpBridge { Name = "two", MacAddress = "00:22" };
            Assert.True(first.StoreBridge());
            Assert.True(other.StoreBridge());
            // Storing under a known MAC updates that row and reuses its ID. Fields left unset
            // overwrite too, so IsDhcp turns false.
            Database.UwpBridge again = new Database.UwpBridge { Name = "renamed", MacAddress = "00:11", IpAddress = "10.0.0.6" };
            Assert.True(again.StoreBridge());

            Assert.Equal(first.ID, again.ID);
            Assert.NotEqual(first.ID, other.ID);
            Database.UwpBridge back = Database.UwpBridge.GetBridge(first.ID);
            Assert.Equal(new object[] { "renamed", "10.0.0.6", false }, new object[] { back.Name, back.IpAddress, back.IsDhcp });
            Assert.Null(Database.UwpBridge.GetBridge(99));
        }

        [Fact]
        public void OfflineConfigurationsNumberTheirDevicesOnce()
        {
            Execute("INSERT INTO offlineConfigurations (Name, Devices) VALUES (@Name, @Devices)", new[] { new { Name = "a", Devices = "x;y;z" }, new { Name = "b", Devices = "" } });

            // Each run prefixes every entry with its 1-based position, and an empty Devices value
            // stays empty.
            OfflineConfiguration.AddDeviceIdToDevicesColumn();
            Assert.Equal(new[] { "1_x;2_y;3_z", "" }, Devices());
            // A second run prefixes again, giving "1_1_x". FixDeviceIdToDevicesColumn strips this
            // back to a single prefix.
            OfflineConfiguration.AddDeviceIdToDevicesColumn();
            Assert.Equal("1_1_x;2_2_y;3_3_z", Devices()[0]);
            OfflineConfiguration.FixDeviceIdToDevicesColumn();
            Assert.Equal("1_x;2_y;3_z", Devices()[0]);
        }

        private static string[] Devices()
        {
            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
                return connection.Query<string>("SELECT Devices FROM offlineConfigurations ORDER BY ID").ToArray();
        }

        [Fact]
        public void ReadingsComeNewestFirstThroughTheStart()
        {
            // Timestamps 100 and 200 belong to variable 1. Timestamp 300 belongs to variable 2 and
            // must not appear.
            Execute("INSERT INTO readings (VariableID, Timestamp, Value) VALUES (@VariableID, @Timestamp, @Value)", new[] { new { VariableID = 1, Timestamp = 100, Value = 1.5 }, new { VariableID = 1, Timestamp = 200, Value = 2.5 }, new { VariableID = 2, Timestamp = 300, Value = 9.0 } });

            JArray readings = (JArray)Json(Invoke("GetReadings", new { variableId = 1 }));

            Assert.Equal(new[] { 200, 100 }, readings.Select(r => (int)r["Timestamp"]));
            Assert.Equal(2.5, (double)readings[0]["Value"]);
            // An unknown variable gives an empty array.
            Assert.Empty(Json(Invoke("GetReadings", new { variableId = 5 })));
        }
    }
}
