using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    public class ModbusConnectTests : HostTest
    {
        [Fact]
        public void NetworkRangeFindsEveryMeterAndStoresThem()
        {
            // There are meters on .2 and .3 only. The range below runs to .4, so one address in it
            // does not answer.
            StartMeters(new Dictionary<string, object> { ["1"] = Meter() }, out int port, "127.0.0.2", "127.0.0.3");

            JToken status = Json(Invoke("ModbusConnect", new { port = "127.0.0.2", portTo = "127.0.0.4", ipPort = port, timeout = 500 }));

            Assert.Equal(40, (int)status["Status"]);
            Assert.Equal(2, (int)status["FoundedDevices"]);
            Assert.Equal(100, (int)status["Progress"]);
            List<JToken> progress = Pushed.Select(JToken.Parse).ToList();
            // There is one push with status 10 at the start, then one with status 20 per scanned
            // address.
            Assert.Equal(new[] { 10, 20, 20, 20 }, progress.Select(p => (int)p["Status"]));
            // Progress is the truncated share of the three addresses done: 1/3 → 33, 2/3 → 66.
            Assert.Equal(new[] { 0, 33, 66, 100 }, progress.Select(p => (int)p["Progress"]));
            JArray devices = (JArray)Json(Invoke("GetDevicesJSON", new { }));
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, devices.Select(d => (string)d["IpAddress"]));
            Assert.All(devices, d => Assert.Equal(3, (int)d["FirmwareVersion"]));
            // GetDevice fills each fresh row from the stored record. For a TCP device, Port holds
            // the IP and Speed holds the TCP port.
            var rows = devices.Select(d => new Database.Device()).ToList();
            Assert.True(rows[0].GetDevice((int)devices[0]["InstanceId"]));
            Assert.Equal("127.0.0.2", rows[0].Port);
            Assert.Equal(port, rows[0].Speed);
            Assert.Null(rows[0].ConnectionID);
        }

        [Fact]
        public void SerialRangeCountsTheMetersThatAnswer()
        {
            SerialMeters();

            // Only the meters at 3 and 5 answer in the range 1..6, so the count is 2.
            QueryCallback found = Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "E", stop_bits = 1, min_address = 1, max_address = 6, timeout = 100 });
            Assert.Equal("{\"devicesCount\":2}", found.Success);
            Assert.Equal(new[] { 3, 5 }, Json(Invoke("GetDevicesJSON", new { })).Select(d => (int)d["Address"]));
            Assert.Equal(10, (int)Json(Invoke("GetStatus", null, Subscriber))["Status"]);

            // Nothing answers in 6..8 with these settings, and that is an error rather than a
            // count of 0.
            QueryCallback none = Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 6, max_address = 8, timeout = 100 });
            Assert.True(none.IsError);
            Assert.Equal("no device found", none.ErrorMessage);
        }

        [Fact]
        public void AMissingSerialPortIsReportedAsSuch()
        {
            foreach (string deviceType in new[] { "GENERIC", "UWPA" })
            {
                // Both the range and the single address are given, so each device type has the
                // values it reads.
                QueryCallback result = Invoke("ModbusConnect", new { deviceType, port = "/dev/ttyUSB99", baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 1, max_address = 2, address = 1, timeout = 100 });
                Assert.Equal("No port found", result.ErrorMessage);
            }
        }

        [Fact]
        public void UwpaProbesOneAddress()
        {
            SerialMeters();

            QueryCallback result = Invoke("ModbusConnect", new { deviceType = "UWPA", port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, address = 5, timeout = 100 });

            Assert.Equal("{\"devicesCount\":1}", result.Success);
            Assert.Equal(1664, (int)Json(Invoke("GetDevicesJSON", new { }))[0]["CalmetoCode"]);
            StartMeters(new Dictionary<string, object> { ["1"] = Meter() }, out int port, "127.0.0.2");
            // The UWPA probe also works over TCP when port is an IP.
            Assert.Equal("{\"devicesCount\":1}", Invoke("ModbusConnect", new { deviceType = "UWPA", port = "127.0.0.2", ipPort = port, address = 1, timeout = 300 }).Success);
        }

        [Fact]
        public void TcpCheckReturnsTheListedDevicesThatAnswer()
        {
            StartMeters(new Dictionary<string, object> { ["1"] = Meter() }, out int port, "127.0.0.2");
            var listed = new[]
            {
                new { instanceId = 7, deviceName = "A", address = 1, ipAddress = "127.0.0.2", deviceIDCode = 100 },
                new { instanceId = 8, deviceName = "B", address = 1, ipAddress = "127.0.0.5", deviceIDCode = 100 },
            };

            JArray answered = (JArray)Json(Invoke("ModbusTCPCheck", new { ipPort = port, timeout = 300, devicesToWrite = listed }));

            // The entry at .5 has no meter, so only instance 7 comes back, with ipPort added.
            Assert.Single(answered);
            Assert.Equal(7, (int)answered[0]["instanceId"]);
            Assert.Equal(port, (int)answered[0]["ipPort"]);
            Assert.Single(Json(Invoke("GetDevicesJSON", new { })));
            QueryCallback none = Invoke("ModbusTCPCheck", new { ipPort = port, timeout = 300, devicesToWrite = listed.Skip(1) });
            Assert.True(none.IsError);
        }

        [Fact]
        public void ManualConnectDoneQueryAndCancelDuringANetworkScan()
        {
            StartMeters(new Dictionary<string, object> { ["1"] = Meter() }, out int port, "127.0.0.2");
            // Fifty-nine addresses with one meter and a 300 ms timeout keep the scan running long
            // enough to act on it midway.
            var range = new { port = "127.0.0.2", portTo = "127.0.0.60", ipPort = port, timeout = 300 };

            Task<QueryCallback> scan = Task.Run(() => Invoke("ModbusConnect", range));
            // By the third push, the first address, where the meter is, has been scanned.
            WaitFor(() => Pushed.Count >= 3);
            Assert.Equal("{\"foundDevices\":1}", Invoke("ManualConnectQueryStatus").Success);
            Invoke("ManualConnectDone");
            JToken done = Json(scan.Result);
            Assert.Equal(40, (int)done["Status"]);
            Assert.True((int)done["Progress"] < 100);
            Assert.Single(Json(Invoke("GetDevicesJSON", new { })));

            // The scan's thread fills Pushed, hence the lock.
            lock (Pushed) Pushed.Clear();
            scan = Task.Run(() => Invoke("ModbusConnect", range));
            WaitFor(() => Pushed.Count >= 3);
            Assert.Equal("Connessione manuale annullata", Invoke("ManualConnectCancel").Success);
            int pushedAtCancel = Pushed.Count;
            scan.Wait();
            // No push may follow a cancel.
            Assert.Equal(pushedAtCancel, Pushed.Count);
        }

        private static void WaitFor(System.Func<bool> condition)
        {
            // This waits at most 200 × 50 ms = 10 s. The final check fails the test if the
            // condition never held.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
