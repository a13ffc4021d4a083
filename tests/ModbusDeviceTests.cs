using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.ModbusConnection;
using ModbusDevice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    public class ModbusDeviceTests : HostTest
    {
        private MeterSimulator meter;
        private int port;

        /// <summary>A network scan of one meter at 127.0.0.2, which leaves the link to it open.</summary>
        private MeterSimulator ConnectToMeter(object map)
        {
            // The simulator and its port are kept in fields, which the tests read afterwards.
            meter = StartMeters(map, out port, "127.0.0.2");
            // Without portTo, the range is a single address.
            Json(Invoke("ModbusConnect", new { port = "127.0.0.2", ipPort = port, timeout = 500 }));
            return meter;
        }

        /// <summary>
        /// The values start at register 0x1000.
        /// </summary>
        private static Dictionary<string, object> Unit1(params ushort[] fromHex1000)
        {
            return new Dictionary<string, object> { ["1"] = Meter(fromHex1000) };
        }

        private JArray Read(string endianness, object registers)
        {
            return (JArray)Json(Invoke("DeviceReadValues", new { device_address = 1, device_endianness = endianness, registers }));
        }

        [Fact]
        public void ReadValuesDecodesEachFormatLengthAndEndianness()
        {
            // Registers from 0x1000 upward: 1, 2, FFFF, 3FC0, 0, 1, 2, 0, 0, 0, 8000, 0, 3FC0.
            ConnectToMeter(Unit1(1, 2, 0xFFFF, 0x3FC0, 0, 1, 2, 0, 0, 0, 0x8000, 0, 0x3FC0));
            var registers = new Dictionary<string, object>
            {
                ["int2"] = new { address = "1000", length = "2" },
                ["int1"] = new { address = "1002", format = "INT" },
                ["uint1"] = new { address = "1002", format = "UINT" },
                ["floatMsw"] = new { address = "1003", format = "FLOAT", length = "2" },
                ["int4"] = new { address = "1005", length = "4" },
                ["uint2"] = new { address = "1009", format = "UINT", length = "2" },
                ["floatLsw"] = new { address = "100B", format = "FLOAT", length = "2" },
                ["missing"] = new { address = "2000" },
                ["uint4"] = new { address = "1005", format = "UINT", length = "4" },
            };
            JArray msw = Read("MSW", registers);
            // With MSW, 0x1000-0x1001 give 1 × 65536 + 2 = 65538. 0xFFFF is -1 as INT and 65535 as
            // UINT.
            Assert.Equal(new long[] { 65538, -1, 65535 }, msw.Take(3).Select(v => (long)v["value"]));
            // The words 0x3FC0, 0x0000 read as a float give 1.5.
            Assert.Equal(1.5, (double)msw[3]["value"]);
            // The four words 1, 2, 0, 0, most significant first, give 2^48 + 2 × 2^32 =
            // 281483566645248. uint2 at 0x1009 is 0, 0x8000 = 32768.
            Assert.Equal(new long[] { 281483566645248, 32768 }, msw.Skip(4).Take(2).Select(v => (long)v["value"]));
            // Results follow the request's order, so index 8 is uint4 and index 7 is the
            // unanswered entry.
            Assert.Equal(281483566645248, (long)msw[8]["value"]);
            Assert.Equal("false", (string)msw[7]["success"]);
            // The failed entry reports its address in decimal (0x2000 = 8192), and the other
            // entries are still read.
            Assert.Equal(8192, (int)msw[7]["address"]);

            JArray lsw = Read("LSW", registers);
            // LSW reverses the words, so int2 is 2 × 65536 + 1 = 131073. For int4 and uint4, the
            // two zero words become the top ones.
            Assert.Equal(new long[] { 131073, 131073, 131073 }, new[] { 0, 4, 8 }.Select(i => (long)lsw[i]["value"]));
            // The words 0, 0x8000 reversed give 0x80000000, read unsigned as 2147483648.
            Assert.Equal(2147483648, (long)lsw[5]["value"]);
            // floatLsw at 0x100B (0, 3FC0) reversed gives the same 1.5.
            Assert.Equal(1.5, (double)lsw[6]["value"]);
            JArray msb = Read("MSB", registers);
            // MSB gives the same results as MSW for these values.
            Assert.Equal(65538, (long)msb[0]["value"]);
            Assert.Equal(1.5, (double)msb[3]["value"]);
            // "zz" is not hex, so the call throws.
            AssertFailsAndFreesTheLine("DeviceReadValues", new { device_address = 1, registers = new { a = new { address = "zz" } } });
        }

        /// <summary>A request that throws while it holds the line leaves the line free for the next one.</summary>
        private void AssertFailsAndFreesTheLine(string command, object request)
        {
            Assert.ThrowsAny<System.Exception>(() => Invoke(command, request));
            Task<QueryCallback> read = Task.Run(() => Invoke("DeviceReadValues", new { device_address = 1, registers = new { a = new { address = "1000" } } }));
            // If this read does not end within 5 s, the failed request left the line locked.
            Assert.True(read.Wait(5000), "the line stays locked");
        }

        [Fact]
        public void ReadValuesReusesAScaleFactorReadAtTheSameAddress()
        {
            ConnectToMeter(Unit1(5));
            int before = meter.Requests.Count;

            // The scale factor and the value share address 0x1000.
            JArray values = Read("LSW", new Dictionary<string, object> { ["power.scaleFactor"] = new { address = "1000" }, ["power"] = new { address = "1000" } });

            Assert.Equal(new[] { 5, 5 }, values.Select(v => (int)v["value"]));
            // Only one request reaches the meter for both keys.
            Assert.Equal(1, meter.Requests.Count - before);
        }

        [Fact]
        public void ReadDatabaseRecordsDecodesTheFileRecordsAndRefusesTooBigRequests()
        {
            ConnectToMeter(new Dictionary<string, object> { ["1"] = new { registers = new Dictionary<string, ushort> { ["11"] = 100 }, files = new Dictionary<string, ushort[]> { ["1"] = new ushort[] { 10, 11, 12, 13, 14, 15, 16, 17 } } } });

            JToken records = Json(Invoke("DeviceReadDatabaseRecords", new { device_address = 1, file = 1, record = 2, length = 2, extra_length = 1, records_number = 3 }));

            // Each record is its two registers, then the next sub-reply's header (length 5, type 6).
            Assert.Equal("{\"2\":[12,13,1286],\"3\":[13,14,1286],\"4\":[14,15,0]}", records.ToString(Newtonsoft.Json.Formatting.None));
            // 60 registers × 5 records × 2 bytes = 600 bytes, which is over the 253-byte limit.
            Assert.Equal("Attempting to read too many records: response can't be bigger than 253 bytes", Invoke("DeviceReadDatabaseRecords", new { device_address = 1, file = 1, length = 60, records_number = 5 }).ErrorMessage);
            // Record 9991 plus 10 records goes past index 9999.
            Assert.Equal("Attempting to read records over max index 9999", Invoke("DeviceReadDatabaseRecords", new { device_address = 1, file = 1, record = 9991, length = 1, records_number = 10 }).ErrorMessage);
            // 121 records are refused on the count alone, even with a length of 0.
            Assert.Equal("ERROR Trying to read to too many file records", Invoke("DeviceReadDatabaseRecords", new { device_address = 1, file = 1, length = 0, records_number = 121 }).ErrorMessage);
            // The meter has no file 2.
            Assert.Equal("Error on reading database", Invoke("DeviceReadDatabaseRecords", new { device_address = 1, file = 2, length = 1, records_number = 1 }).ErrorMessage);
        }

        [Fact]
        public void DoResetWritesOneRegisterOrThroughFunction16AndFailsAfterItsRetries()
        {
            ConnectToMeter(new Dictionary<string, object> { ["1"] = new { registers = new Dictionary<string, ushort> { ["11"] = 100, ["8192"] = 0 } } });

            // A single value goes out with function 6 unless only10xFunction forces function 16.
            Assert.Equal("Reset applicato", Invoke("DeviceDoReset", new { device_address = 1, reset_address = "2000", send = "5" }).Success);
            Assert.Equal(5, meter[1, 0x2000]);
            Assert.Equal(6, meter.Requests.Last().Value[0]);
            Assert.Equal("Reset applicato", Invoke("DeviceDoReset", new { device_address = 1, reset_address = "2000", send = "6", only10xFunction = true }).Success);
            Assert.Equal(6, meter[1, 0x2000]);
            Assert.Equal(16, meter.Requests.Last().Value[0]);

            int before = meter.Requests.Count;
            // The meter has no register 0x2001, so every write fails. The request count pins the
            // number of retries.
            Assert.Equal("Error on set reset", Invoke("DeviceDoReset", new { device_address = 1, reset_address = "2001", send = "1" }).ErrorMessage);
            Assert.Equal(Constants.ModbusFailureRetry + 4, meter.Requests.Count - before);
        }

        private static Dictionary<string, object> SettingsMeter()
        {
            // Sixteen zero registers at 0x1000-0x100F take the values. 0x2000 holds 3 for the
            // precondition, 0x3000 and 0x3001 hold 0 for the pre- and post-requests, and 0x4000
            // holds 1 for the address change.
            var registers = Enumerable.Range(0x1000, 16).ToDictionary(r => r.ToString(), r => (ushort)0);
            registers["11"] = 100;
            registers[0x2000.ToString()] = 3;
            registers[0x3000.ToString()] = 0;
            registers[0x3001.ToString()] = 0;
            registers[0x4000.ToString()] = 1;
            return new Dictionary<string, object> { ["1"] = new { registers } };
        }

        /// <summary>
        /// These encode as 65538 → 1, 2; 7 → 7; 1.5 → 3FC0, 0; and 9 at 0x1008. Nothing is written
        /// to 0x1005-0x1007.
        /// </summary>
        private static Dictionary<string, object> SettingsValues => new Dictionary<string, object>
        {
            ["v1"] = new { address = "1000", format = "INT", length = "2", value = "65538" },
            ["v2"] = new { address = "1002", value = "7" },
            ["v3"] = new { address = "1003", format = "FLOAT", length = "2", value = "1.5" },
            ["v4"] = new { address = "1008", format = "UINT", value = "9" },
        };

        private void AssertSettingsWritten()
        {
            // These are the nine registers 0x1000-0x1008, and the gap stays 0.
            Assert.Equal(new ushort[] { 1, 2, 7, 0x3FC0, 0, 0, 0, 0, 9 }, Enumerable.Range(0x1000, 9).Select(r => meter[1, r]));
        }

        [Fact]
        public void ApplySettingsWritesInBulkOrOneByOneAroundItsPreconditionsAndRequests()
        {
            ConnectToMeter(SettingsMeter());
            var request = new
            {
                device_address = 1,
                device_endianness = "MSW",
                bulkWriteLength = "4",
                values = SettingsValues,
                precondition = new Dictionary<string, object> { ["2000"] = new { tempConditionValue = "AA" } },
                preRequests = new Dictionary<string, object> { ["3000"] = new { value = "1" } },
                postRequests = new Dictionary<string, object> { ["3001"] = new { value = "2" } },
            };

            Assert.Equal("Everything done", Invoke("DeviceApplySettings", request).Success);

            AssertSettingsWritten();
            // In function 16 requests, the two bytes after the function code are the start
            // register. v3 at 0x1003-0x1004 is kept whole: four registers from 0x1000 would cut
            // it, so the first range stops at 0x1002.
            List<byte[]> writes = meter.Requests.Select(r => r.Value).Where(p => p[0] == 16).ToList();
            // Ranges of at most four registers, broken where no value is: 1000-1002, 1003-1004, 1008.
            Assert.Equal(new[] { 0x1000, 0x1003, 0x1008, 0x2000 }, writes.Select(p => (p[1] << 8) | p[2]));
            // The precondition's 0xAA goes to 0x2000 with function 6, and 0x2000 holds 3 again
            // afterwards.
            Assert.Contains(meter.Requests, r => r.Value.SequenceEqual(new byte[] { 6, 0x20, 0, 0, 0xAA }));
            Assert.Equal(3, meter[1, 0x2000]);
            Assert.Equal(1, meter[1, 0x3000]);
            Assert.Equal(2, meter[1, 0x3001]);

            ConnectToMeter(SettingsMeter());
            // Without bulkWriteLength, each register is written alone with function 6: 2 + 1 + 2 +
            // 1 = 6 writes.
            Assert.Equal("Everything done", Invoke("DeviceApplySettings", new { device_address = 1, device_endianness = "MSW", values = SettingsValues }).Success);
            AssertSettingsWritten();
            Assert.Equal(6, meter.Requests.Count(r => r.Value[0] == 6));

            // The meter has no register 0x5000, and both the single and the bulk path report the
            // same error.
            var failing = new Dictionary<string, object> { ["bad"] = new { address = "5000", value = "1" } };
            Assert.Equal("Errore scrittura dati", Invoke("DeviceApplySettings", new { device_address = 1, values = failing }).ErrorMessage);
            Assert.Equal("Errore scrittura dati", Invoke("DeviceApplySettings", new { device_address = 1, bulkWriteLength = "4", values = failing }).ErrorMessage);
            AssertFailsAndFreesTheLine("DeviceApplySettings", new { device_address = 1, values = new { bad = new { address = "zz", value = "1" } } });
        }

        [Fact]
        public void ApplySettingsMovesTheDeviceToItsNewAddress()
        {
            ConnectToMeter(SettingsMeter());
            JToken device = Json(Invoke("GetDevicesJSON", new { }))[0];
            // update-props "address" makes the written value the device's new Modbus address, both
            // in the list and in its stored row.
            var values = new Dictionary<string, object> { ["address"] = new Dictionary<string, string> { ["address"] = "4000", ["value"] = "9", ["update-props"] = "address" } };

            Assert.Equal("Everything done", Invoke("DeviceApplySettings", new { device_address = 1, instanceId = (int)device["InstanceId"], values }).Success);

            Assert.Equal(9, meter[1, 0x4000]);
            Assert.Equal(9, (int)Json(Invoke("GetDevicesJSON", new { }))[0]["Address"]);
            Database.Device row = new Database.Device();
            Assert.True(row.GetDevice((int)device["InstanceId"]));
            Assert.Equal(9, row.Address);
        }

        [Fact]
        public void ApplyOfflineSettingsRunsItsCommandsAndReportsTheFailedValuesButMid()
        {
            meter = StartMeters(SettingsMeter(), out port, "127.0.0.2");
            var values = SettingsValues;
            // Neither 0x5000 nor 0x5001 exists on the meter. 0x5000 is described as "MID" in
            // errorsDescription and is left out of the failure report.
            values["mid"] = new { address = "5000", value = "1" };
            values["other"] = new { address = "5001", value = "2" };
            var request = new
            {
                device_address = 1,
                device_endianness = "MSW",
                connectionParameters = new { parity = "@", ipAddress = "127.0.0.2", ipPort = port, timeout = 300 },
                values,
                preCommands = new[] { "3000" },
                postCommands = new[] { "3001" },
                resetCommands = new Dictionary<string, object> { ["2000"] = new { value = "8", only10xFunction = true } },
                errorsDescription = new Dictionary<string, string> { ["5000"] = "MID" },
            };

            QueryCallback result = Invoke("DeviceApplyOfflineConfig", request);

            // The error message is the JSON list of the values that failed.
            Assert.Equal("[{\"value\":\"2\",\"address\":\"5001\",\"deviceAddress\":1}]", result.ErrorMessage);
            AssertSettingsWritten();
            // The pre- and post-commands write 1 to their registers, and the reset writes its
            // value 8.
            Assert.Equal(1, meter[1, 0x3000]);
            Assert.Equal(1, meter[1, 0x3001]);
            Assert.Equal(8, meter[1, 0x2000]);

            values.Remove("mid");
            values.Remove("other");
            Assert.Equal("Everything done", Invoke("DeviceApplyOfflineSettings", new { device_address = 1, bulkWriteLength = "4", values, connectionParameters = request.connectionParameters }).Success);
            // No meter listens at .9.
            var unreachable = new { parity = "@", ipAddress = "127.0.0.9", ipPort = port, timeout = 300 };
            Assert.Equal("Failed to write value", Invoke("DeviceApplyOfflineSettings", new { device_address = 1, values, connectionParameters = unreachable }).ErrorMessage);

            // A range that used up its retries leaves a later range its own: 100F is written before 1010 fails.
            var split = new Dictionary<string, object> { ["gone"] = new { address = "0F00", value = "1" }, ["last"] = new { address = "100F", value = "5" }, ["after"] = new { address = "1010", value = "6" } };
            Invoke("DeviceApplyOfflineSettings", new { device_address = 1, bulkWriteLength = "4", values = split, connectionParameters = request.connectionParameters });
            Assert.Equal(5, meter[1, 0x100F]);
            AssertFailsAndFreesTheLine("DeviceApplyOfflineSettings", new { device_address = 1, values = new { bad = new { address = "zz", value = "1" } } });
        }

        [Fact]
        public void UpdateConnectionParametersMovesATcpLinkToANewIpAndAddress()
        {
            // The link is then pointed at this meter's port, so the IP change to .3 reaches a
            // meter that answers 2.
            StartMeters(Unit1(2), out int other, "127.0.0.3");
            ConnectToMeter(Unit1(1));
            ((ConnectionTCP)Modbus.GetInstance().ConnectionData).Port = other;

            QueryCallback result = Invoke("UpdateConnectionParameters", new { device_address = 1, updatingProps = new { address = 4, ipaddresstoupdate = "127.0.0.3" } });

            Assert.Equal("Ip change executed", result.Success);
            // The new address lands in MinModbusAddress.
            Assert.Equal(4, Modbus.GetInstance().ConnectionData.MinModbusAddress);
            Assert.Equal(2, (int)Read("LSW", new { a = new { address = "1000" } })[0]["value"]);
            // Without updatingProps, the change fails.
            Assert.Equal("Error on IP change", Invoke("UpdateConnectionParameters", new { device_address = 1 }).ErrorMessage);
            // No listed device at 4 after the reconnect: the address stays and the failure is told.
            Assert.Equal("Failed updating device's address", Invoke("UpdateConnectionParameters", new { device_address = 4, updatingProps = new { address = 6 } }).ErrorMessage);
            Assert.Equal(4, Modbus.GetInstance().ConnectionData.MinModbusAddress);
        }

        [Fact]
        public void UpdateConnectionParametersChangesTheSerialSettings()
        {
            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 3, max_address = 3, timeout = 100 });

            // Parity arrives as a label key and is stored as "E". The string address sets
            // MaxModbusAddress.
            QueryCallback result = Invoke("UpdateConnectionParameters", new { device_address = 3, updatingProps = new { baudRate = "19200", parity = "conf.connection.parity.even", stopBit = "2", address = "7" } });

            Assert.Equal("RTU connection change executed", result.Success);
            ConnectionRTU rtu = (ConnectionRTU)Modbus.GetInstance().ConnectionData;
            Assert.Equal(new object[] { 19200, "E", 2, 7 }, new object[] { rtu.Baud, rtu.Parity, rtu.StopBits, rtu.MaxModbusAddress });
            Assert.True(rtu.SerialPort.IsOpen);
            Assert.Equal(System.IO.Ports.Parity.Even, rtu.SerialPort.Parity);
        }

        [Fact]
        public void SwitchToDeviceOnATcpLinkConnectsToTheStoredDevice()
        {
            StartMeters(Unit1(2), out port, "127.0.0.2", "127.0.0.3");
            Json(Invoke("ModbusConnect", new { port = "127.0.0.2", portTo = "127.0.0.3", ipPort = port, timeout = 500 }));
            JToken second = Json(Invoke("GetDevicesJSON", new { }))[1];
            // The failed connect to .9 leaves no usable link before the switch.
            Assert.Equal("No port found", Invoke("ModbusConnect", new { port = "127.0.0.9", ipPort = port, timeout = 200 }).ErrorMessage);

            Assert.Equal("{\"Ok\":true}", Invoke("SwitchToDevice", new { InstanceId = (int)second["InstanceId"], Address = 1 }).Success);

            Assert.Equal("127.0.0.3", ((ConnectionTCP)Modbus.GetInstance().ConnectionData).IpAddress);
            Assert.Equal(2, (int)Read("LSW", new { a = new { address = "1000" } })[0]["value"]);
        }

        [Fact]
        public void SwitchToDeviceOnASerialLinkTakesTheAddressOrTheStoredRow()
        {
            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 3, max_address = 5, timeout = 100 });
            ConnectionRTU rtu = (ConnectionRTU)Modbus.GetInstance().ConnectionData;
            Database.Device row = new Database.Device { Address = 3, Port = SerialPort };
            row.InsertDevice();

            // With InstanceId 0, the given address is used.
            Invoke("SwitchToDevice", new { InstanceId = 0, Address = 5 });
            Assert.Equal(5, rtu.CurrentAddress);
            // With Address 0, the stored row's address, 3, is used.
            Invoke("SwitchToDevice", new { InstanceId = row.ID, Address = 0 });
            Assert.Equal(3, rtu.CurrentAddress);
        }

        [Fact]
        public void ReconnectReopensABrokenTcpOrSerialLink()
        {
            ConnectToMeter(Unit1(1));
            ((ConnectionTCP)Modbus.GetInstance().ConnectionData).ClientTcp.Close();
            // With the client closed, the read reports failure instead of throwing.
            Assert.Equal("false", (string)Read("LSW", new { a = new { address = "1000" } })[0]["success"]);
            Assert.Equal(10, (int)Json(Invoke("Reconnect"))["Status"]);
            Assert.Equal(1, (int)Read("LSW", new { a = new { address = "1000" } })[0]["value"]);
            // A host whose connect does not finish (its only queue place taken): no master of the old link is kept.
            TcpListener hole = new TcpListener(IPAddress.Parse("127.0.0.7"), 0);
            // With backlog 0, the client opened below takes the only queue place, so the reconnect
            // cannot complete.
            hole.Start(0);
            using (new TcpClient("127.0.0.7", ((IPEndPoint)hole.LocalEndpoint).Port))
            {
                ConnectionTCP tcp = (ConnectionTCP)Modbus.GetInstance().ConnectionData;
                tcp.IpAddress = "127.0.0.7";
                tcp.Port = ((IPEndPoint)hole.LocalEndpoint).Port;
                Invoke("Reconnect");
                Assert.Equal("false", (string)Read("LSW", new { a = new { address = "1000" } })[0]["success"]);
            }
            hole.Stop();

            SerialMeters();
            Invoke("ModbusConnect", new { port = SerialPort, baud_rate = 9600, parity = "N", stop_bits = 1, min_address = 3, max_address = 3, timeout = 100 });
            ((ConnectionRTU)Modbus.GetInstance().ConnectionData).SerialPort.Close();
            // The serial port was closed above, and Reconnect reopens it; the read at address 3
            // then gets 10.
            Invoke("Reconnect");
            JArray values = (JArray)Json(Invoke("DeviceReadValues", new { device_address = 3, registers = new { a = new { address = "1000" } } }));
            Assert.Equal(10, (int)values[0]["value"]);
        }

        [Fact]
        public void TestLoraConnectionAsksTheGatewayAndReleasesTheLine()
        {
            // Register 11 of the gateway at UWPA_DEVICE_ADDRESS decides the result: 1665 connects
            // and 100 does not.
            ConnectToMeter(new Dictionary<string, object> { ["1"] = Meter(1), [Constants.UWPA_DEVICE_ADDRESS.ToString()] = new { registers = new Dictionary<string, ushort> { ["11"] = 1665 } } });

            Assert.Equal("LoRa connesso", Invoke("TestLoraConnection").Success);
            Task<QueryCallback> read = Task.Run(() => Invoke("DeviceReadValues", new { device_address = 1, registers = new { a = new { address = "1000" } } }));
            // The test must leave the line free for the next request.
            Assert.True(read.Wait(5000), "the line stays locked");
            meter[Constants.UWPA_DEVICE_ADDRESS, 11] = 100;
            Assert.Equal("LoRa non connesso", Invoke("TestLoraConnection").ErrorMessage);
        }
    }
}
