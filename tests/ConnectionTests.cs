using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JALREREN.Electron.Wrapper.Manager;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    public class ConnectionTests : HostTest
    {
        /// <summary>
        /// Polls up to 100 times, 20 ms apart, so it gives up after about 2 s. It never fails by
        /// itself, so the assertion after it reports the timeout.
        /// </summary>
        private static void WaitFor(System.Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(20);
        }

        [Fact]
        public void GetStatusPushesChecksAndStatusChangesUntilStopped()
        {
            Invoke("StopCheckConnectionStatusThread");
            Invoke("ModbusConnect", new { deviceType = "UWPA", port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, address = 8, timeout = 100 });
            SerialMeters();

            Invoke("GetStatus", null, Subscriber);
            WaitFor(() => Pushed.Count > 0);
            // The first push comes while connected at address 8 and has IsToCheck true.
            Assert.True((bool)JToken.Parse(PushedNow[0])["IsToCheck"]);
            Invoke("ModbusConnect", new { deviceType = "UWPA", port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, address = 3, timeout = 100 });
            // Once address 3 is connected, a push with Status 10 and IsToCheck false is expected
            // among what has arrived.
            Assert.Contains("{\"Status\":10,\"Message\":\"\",\"IsToCheck\":false}", PushedNow);

            Invoke("StopCheckConnectionStatusThread");
            // The pause lets anything still pushed after the stop land before Pushed is cleared,
            // so that Single below sees only the push from the new GetStatus.
            Thread.Sleep(200);
            // Pushed is locked while cleared because it is also filled from another thread.
            lock (Pushed) Pushed.Clear();
            Invoke("GetStatus", null, Subscriber);
            WaitFor(() => Pushed.Count > 0);
            Assert.True((bool)JToken.Parse(PushedNow.Single())["IsToCheck"]);
        }

        [Fact]
        public void CheckIsConnectedReportsDisconnectedOnlyAfterItsRetries()
        {
            var meter = StartMeters(new Dictionary<string, object> { ["1"] = Meter() }, out int port, "127.0.0.2");
            Json(Invoke("ModbusConnect", new { port = "127.0.0.2", ipPort = port, timeout = 300 }));
            Assert.Equal(10, (int)Json(Invoke("CheckIsConnected"))["Status"]);

            meter.Stop();
            Thread.Sleep(200);
            // After the meter stops, each check is counted. For example, with the constant at 3
            // the expected statuses are 10, 10, 30: only the last retry reports disconnected.
            List<int> statuses = Enumerable.Range(0, Constants.RETRY_FOR_DISCONNECT_STATUS).Select(i => (int)Json(Invoke("CheckIsConnected"))["Status"]).ToList();

            Assert.Equal(Enumerable.Repeat(10, Constants.RETRY_FOR_DISCONNECT_STATUS - 1).Concat(new[] { 30 }), statuses);
        }

        [Fact]
        public void CheckIsConnectedOnASerialLineAsksAUnitTheScanFound()
        {
            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 1, max_address = 7, timeout = 100 });

            List<int> statuses = Enumerable.Range(0, Constants.RETRY_FOR_DISCONNECT_STATUS).Select(i => (int)Json(Invoke("CheckIsConnected"))["Status"]).ToList();

            // Every check stays at 10, so each one reaches a unit that the 1..7 scan found.
            Assert.Equal(Enumerable.Repeat(10, Constants.RETRY_FOR_DISCONNECT_STATUS), statuses);
        }

        [Fact]
        public void DevicesListShowsStoredAddressesAndFollowsAddressChanges()
        {
            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 3, max_address = 5, timeout = 100 });
            Connection connection = Connection.GetInstance();
            Database.Device row = new Database.Device { Address = 7 };
            row.InsertDevice();
            connection.ConnectedDevices.Add(new Manager.ConnectedDevice(250, null, 1664, 1, 2) { DatabaseId = row.ID });

            JArray devices = (JArray)Json(Invoke("GetDevicesJSON", new { onlyLora = false }));
            // Address keeps the bus address 250, while ShowingAddress takes the stored row's
            // address 7.
            Assert.Equal(new[] { 3, 5, 250 }, devices.Select(d => (int)d["Address"]));
            Assert.Equal(new[] { 3, 5, 7 }, devices.Select(d => (int)d["ShowingAddress"]));

            // A move onto the occupied address 5 and a move from the absent address 9 both fail.
            Assert.False(connection.UpdateDeviceAddress(3, 5));
            Assert.False(connection.UpdateDeviceAddress(9, 10));
            Assert.True(connection.UpdateDeviceAddress(3, 4));
            // With the third argument true, 4 may move onto 5, which leaves two devices at 5.
            Assert.True(connection.UpdateDeviceAddress(4, 5, true));
            Assert.Equal(new[] { 5, 5, 250 }, connection.ConnectedDevices.Select(d => d.Address));

            // The range becomes the lowest and highest connected addresses, 5 and 250.
            connection.FixAutoconnectAddressRange();
            Assert.Equal(5, Modbus.GetInstance().ConnectionData.MinModbusAddress);
            Assert.Equal(250, Modbus.GetInstance().ConnectionData.MaxModbusAddress);
        }

        [Fact]
        public void AddFoundDeviceKeepsOnlyLoraGatewaysAndReadsTheFirmware()
        {
            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 3, max_address = 3, timeout = 100 });
            Connection connection = Connection.GetInstance();

            Assert.True(connection.AddFoundDevice(5, 1664));
            // Only device ID 1664 is kept. The kept gateway gets firmware version 1, revision 2.
            Assert.False(connection.AddFoundDevice(6, 4242));

            Manager.ConnectedDevice gateway = connection.ConnectedDevices.Single();
            Assert.Equal(new[] { 5, 1664, 1, 2 }, new[] { gateway.Address, gateway.DeviceID, gateway.FirmwareVersion, gateway.FirmwareRevision });
        }

        [Fact]
        public void AutoConnectFindsTheMeterOnTheSerialLineUntilStopped()
        {
            SerialMeters();
            // Runs once per connection type: "30" expects 115200 baud and "10" expects 9600.
            foreach (string connectionType in new[] { "30", "10" })
            {
                Json(Invoke("ModbusAutoConnect", new { port = SerialPort, connectionType }));
                JToken status = null;
                for (int i = 0; i < 100; i++)
                {
                    status = Json(Invoke("ModbusAutoConnectStatus"));
                    if ((int)status["FoundDevice"] > 0)
                        break;
                    Thread.Sleep(100);
                }
                Assert.Equal(1, (int)status["FoundDevice"]);
                Assert.Equal(1, (int)status["AutoDiscoveryPhase"]);
                Assert.True((double)status["AutoDiscoveryPercentage"] > 0);
                Assert.Equal(connectionType == "30" ? 115200 : 9600, (int)status["AutoBaud"]);

                status = Json(Invoke("ModbusAutoConnectStop"));
                Assert.False((bool)status["IsInAutoConnection"]);
                Assert.Equal(100, (double)status["AutoDiscoveryPercentage"]);
                Assert.Equal(3, (int)Json(Invoke("GetDevicesJSON", new { }))[0]["Address"]);
                Assert.Equal(3, Modbus.GetInstance().ConnectionData.MinModbusAddress);
            }
            // A port that does not exist ends auto-connection within 200 ms.
            Json(Invoke("ModbusAutoConnect", new { port = "/dev/ttyUSB99", connectionType = "30" }));
            Thread.Sleep(200);
            Assert.False((bool)Json(Invoke("ModbusAutoConnectStatus"))["IsInAutoConnection"]);
        }
    }
}
