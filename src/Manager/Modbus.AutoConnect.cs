/*
 * Runs serial Modbus auto-discovery and turns text values into register words for writing.
 * ModbusAutoConnect tears down the current connection, raises IsInAutoConnection and starts a
 * background thread that runs AutoDiscoveryProgress. That method opens connections with different
 * baud, parity and stop-bit settings and probes slave addresses on them, publishing progress
 * through the Auto* properties. ModbusAutoConnectStatus serializes those properties for polling,
 * and ModbusAutoConnectStop clears the shared flag and waits for the thread. PrepareDataToWrite
 * splits an INT, UINT or FLOAT value into 16-bit words in the requested word order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.ModbusConnection;
using static JALREREN.Electron.Wrapper.Constants;

namespace JALREREN.Electron.Wrapper.Manager
{
    public partial class Modbus
    {
        public enum DeviceType
        {
            GENERIC = 10,
            UWPA = 20,
            UWP_BRIDGE = 30,
        }

        /// <summary>
        /// Millisecond timeouts, cast to int where a timeout argument is needed; every connection
        /// created during a scan below uses the autoscan value.
        /// </summary>
        private enum CM_Timeouts
        {
            DEFAULT_RESPONSE_TIMEOUT_MS = 100,
            AUTOSCAN_RESPONSE_TIMEOUT_MS = 300
        }

        /// <summary>
        /// Picks TCP or RTU by whether Utils.GetIfIpAddress accepts the string. TCP compares only
        /// address and port; RTU compares port name, port, baud, parity, data length and stop bits.
        /// minAddress, maxAddress and timeout take no part in the result. Example: an RTU
        /// connection on COM3 at 9600 8N1 checked against COM3 at 19200 returns false.
        /// </summary>
        private bool CheckCurrentConnectionDataIsEquals(string modbusPortIpAddress, int port, int baud, string parity, int dataLenght, int stopBits, int minAddress, int maxAddress, int timeout) {
            bool result;
            if (ConnectionData == null) {
                result = false;
            } else if (Utils.GetIfIpAddress(modbusPortIpAddress)) {
                // A string that passes the IP check never matches an RTU connection, and the
                // reverse holds below.
                if (!(ConnectionData is ConnectionTCP tcp)) {
                    result = false;
                } else {
                    result = tcp.IpAddress == modbusPortIpAddress && tcp.Port == port;
                }
            } else if (!(ConnectionData is ConnectionRTU rtu)) {
                result = false;
            } else {
                result = rtu.ConnectionPort == modbusPortIpAddress && rtu.Port == port && rtu.Baud == baud && rtu.Parity == parity && rtu.DataLenght == dataLenght && rtu.StopBits == stopBits;
            }
            return result;
        }

        /// <summary>
        /// Convert String into List<ushort>.
        /// </summary>
        /// <param name="currDataFormat"></param>
        /// <param name="currDataLenght"></param>
        /// <param name="currDataValue"></param>
        /// <returns> 
        /// IF result.Count > 0 = Success. 
        /// IF result.Count == 0 = Error. 
        /// </returns>
        private List<ushort> PrepareDataToWrite(string currDataFormat, string currDataLenght, string currDataValue, Endianness endianness) {
            // The empty list is the error result: it comes back for an empty value, an unknown
            // format, or a length other than null, "1", "2" or "4" for INT/UINT (e.g. "INT" with
            // "3").
            List<ushort> words = new List<ushort>();

            if (String.IsNullOrEmpty(currDataValue)) {
                return words;
            }

            // A null or empty format is treated as INT.
            if (String.IsNullOrEmpty(currDataFormat) || currDataFormat == "INT") {
                // BitConverter yields the 8 bytes of the Int64 in host byte order. On a
                // little-endian host bytes[0] is the least significant, which the word building
                // below relies on.
                var bytes = BitConverter.GetBytes(Utils.GetAddressByStringInt64(currDataValue));
                if (currDataLenght == null || currDataLenght == "1") {
                    // Takes the low 16 bits, so 70000 (0x11170) becomes 0x1170 = 4464, and -1
                    // becomes 65535 after the cast.
                    Int16 s = BitConverter.ToInt16(bytes, 0);
                    words.Add((UInt16)s);
                } else if (currDataLenght == "2") {
                    // Round-tripping through Int32 keeps only the low 4 bytes, truncating the
                    // value to 32 bits.
                    var bytes32 = BitConverter.GetBytes(BitConverter.ToInt32(bytes, 0)); //Siempre es menor del valor máximo
                    byte b0 = bytes32[0];
                    byte b1 = bytes32[1];
                    byte b2 = bytes32[2];
                    byte b3 = bytes32[3];

                    // Each word is low byte + high byte * 256, so i0 is the low word. Example:
                    // 0x12345678 gives bytes 78 56 34 12, i0 = 0x5678, i1 = 0x1234.
                    int i0 = b0 + b1 * 256;
                    int i1 = b2 + b3 * 256;
                    // MSW sends the high word first ([0x1234, 0x5678]); every other endianness
                    // value sends the low word first.
                    if (endianness == Endianness.ENDIANNESS_MSW) {
                        words.Add((ushort)i1);
                        words.Add((ushort)i0);
                     } else {
                        words.Add((ushort)i0);
                        words.Add((ushort)i1);
                    }
                } else if (currDataLenght == "4") {
                    var bytes64 = BitConverter.GetBytes(BitConverter.ToInt64(bytes, 0));//Siempre es menor del valor máximo
                    byte b0 = bytes64[0];
                    byte b1 = bytes64[1];
                    byte b2 = bytes64[2];
                    byte b3 = bytes64[3];
                    byte b4 = bytes64[4];
                    byte b5 = bytes64[5];
                    byte b6 = bytes64[6];
                    byte b7 = bytes64[7];

                    // i0 to i3 run from least to most significant word.
                    int i0 = b0 + b1 * 256;
                    int i1 = b2 + b3 * 256;
                    int i2 = b4 + b5 * 256;
                    int i3 = b6 + b7 * 256;

                    // Example: value 1 gives [0, 0, 0, 1] with MSW and [1, 0, 0, 0] otherwise.
                    if (endianness == Endianness.ENDIANNESS_MSW) {
                        words.Add((ushort)i3);
                        words.Add((ushort)i2);
                        words.Add((ushort)i1);
                        words.Add((ushort)i0);
                     } else {
                        words.Add((ushort)i0);
                        words.Add((ushort)i1);
                        words.Add((ushort)i2);
                        words.Add((ushort)i3);
                    }
                }
            } else if (currDataFormat == "UINT") {
                var bytes = BitConverter.GetBytes(Utils.GetAddressByStringInt64(currDataValue));
                if (currDataLenght == null || currDataLenght == "1") {
                    UInt16 s = BitConverter.ToUInt16(bytes, 0);
                    words.Add(s);
                } else if (currDataLenght == "2") {
                    var bytes32 = BitConverter.GetBytes(BitConverter.ToUInt32(bytes, 0)); //Siempre es menor del valor máximo
                    byte b0 = bytes32[0];
                    byte b1 = bytes32[1];
                    byte b2 = bytes32[2];
                    byte b3 = bytes32[3];

                    int i0 = b0 + b1 * 256;
                    int i1 = b2 + b3 * 256;
                    if (endianness == Endianness.ENDIANNESS_MSW) {
                        words.Add((ushort)i1);
                        words.Add((ushort)i0);
                    } else {
                        words.Add((ushort)i0);
                        words.Add((ushort)i1);
                    }
                } else if (currDataLenght == "4") {
                    var bytes64 = BitConverter.GetBytes(BitConverter.ToUInt64(bytes, 0)); //Siempre es menor del valor máximo
                    byte b0 = bytes64[0];
                    byte b1 = bytes64[1];
                    byte b2 = bytes64[2];
                    byte b3 = bytes64[3];
                    byte b4 = bytes64[4];
                    byte b5 = bytes64[5];
                    byte b6 = bytes64[6];
                    byte b7 = bytes64[7];

                    int i0 = b0 + b1 * 256;
                    int i1 = b2 + b3 * 256;
                    int i2 = b4 + b5 * 256;
                    int i3 = b6 + b7 * 256;

                    if (endianness == Endianness.ENDIANNESS_MSW) {
                        words.Add((ushort)i3);
                        words.Add((ushort)i2);
                        words.Add((ushort)i1);
                        words.Add((ushort)i0); 
                    } else {
                        words.Add((ushort)i0);
                        words.Add((ushort)i1);
                        words.Add((ushort)i2);
                        words.Add((ushort)i3);
                    }
                }
            } else if (currDataFormat == "FLOAT") {
                // Invariant culture makes "1.5" parse the same on any locale. Text that does not
                // parse throws from Single.Parse instead of returning the empty list. FLOAT always
                // yields two words, whatever the length argument.
                byte[] bytes = BitConverter.GetBytes(Single.Parse(currDataValue, System.Globalization.CultureInfo.InvariantCulture.NumberFormat));

                byte b0 = bytes[0];
                byte b1 = bytes[1];
                byte b2 = bytes[2];
                byte b3 = bytes[3];

                // Example: 1.0f is 0x3F800000, bytes 00 00 80 3F, so i0 = 0x0000 and i1 = 0x3F80.
                int i0 = b0 + b1 * 256;
                int i1 = b2 + b3 * 256;

                // Unlike the integer branches, MSB also selects high word first here, giving
                // [0x3F80, 0x0000] for 1.0f.
                if (endianness == Endianness.ENDIANNESS_MSW || endianness == Endianness.ENDIANNESS_MSB) {
                    words.Add((ushort)i1);
                    words.Add((ushort)i0);
                } else {
                    words.Add((ushort)i0);
                    words.Add((ushort)i1);
                }
            }

            return words;
        }

        #region Autoconnection
        /// <summary>
        /// This property and the three below hold the address and serial settings of the most
        /// recent probe, which ModbusAutoConnectStatus reports.
        /// </summary>
        public int AutoReadAddress {
            get;
            private set;
        }
        public int AutoBaud {
            get;
            private set;
        }
        public string AutoParity {
            get;
            private set;
        }
        public int AutoStopBits {
            get;
            private set;
        }
        /// <summary>
        /// AUTODICOVERY PROGRESS
        /// </summary>
        /// <param name="comPort"></param>
        /// <param name="isOptoprog"></param>
        /// <param name="connectionType"></param>
        private void AutoDiscoveryProgress(string comPort, bool isOptoprog, string connectionType) {
            // IMPORTANT: THE COM PARAMS ARE SENT TO THE ENG WITH THE FIRST COMPATIBLE CONNECTION, THE WRITE/READ INSTRUCTIONS USE THIS
            // CURRENT CONNECTION TO READ/WRITE.
            List<int> listOfBauds = new List<int> { 9600, 19200, 38400, 57600, 115200, 2400, 4800 };
            // UWPs are always with parity 'None'.
            if (!System.IO.Ports.SerialPort.GetPortNames().Contains(comPort)) {
                // An unknown serial port ends discovery at once with nothing probed.
                IsInAutoConnection = false;
                return;
            } else {
                AutoDiscoveryPhase = 1;
                AutoDiscoveryPercentage = 0;
                /*****************************************************************************/
                // AUX RUNNERS
                List<KeyValuePair<string, int>> listParityStopBit = new List<KeyValuePair<string, int>>();
                // Five parity/stop-bit pairs are tried for each baud rate.
                listParityStopBit.Add(new KeyValuePair<string, int>("N", 1));
                listParityStopBit.Add(new KeyValuePair<string, int>("N", 2));
                listParityStopBit.Add(new KeyValuePair<string, int>("E", 1));
                listParityStopBit.Add(new KeyValuePair<string, int>("O", 1));
                listParityStopBit.Add(new KeyValuePair<string, int>("O", 2));
                /*****************************************************************************/
                // AUTDISCOVERY
                int connectedDevices = 0;
                // ModbusAutoConnect sets the flag before starting the thread, so this is false
                // only if a stop request has already cleared it.
                if (IsInAutoConnection) {
                    // connectionType "30" scans addresses 1-247 at 115200 8N1, "50" probes only
                    // address 255 at 4800 8N1, and any other value runs the full sweep.
                    if (connectionType != "30") {
                        if (connectionType != "50") {
                            // j picks a block of ten addresses (i + 10 * j covers 1 to 260, capped
                            // at 247). Each block is tried on every baud and parity pair before
                            // the next block starts: 26 × 7 × 5 = 910 combinations.
                            for (int j = 0; j <= 25; j++) { // Auxiliary Runner of Hecto 1/10
                                foreach (int auxBaud in listOfBauds) {
                                    // The flag is rechecked at every nesting level so that a stop
                                    // request ends the sweep after the probe in progress.
                                    if (IsInAutoConnection) {
                                        foreach (KeyValuePair<string, int> pair in listParityStopBit) {
                                            if (IsInAutoConnection) {
                                                // Reconnects when there is no connection, nothing
                                                // has been found yet, or the existing connection
                                                // already has these settings. Once a device is
                                                // found, only the settings it was found on still
                                                // match, so later blocks are probed on that
                                                // connection alone.
                                                if (ConnectionData == null || connectedDevices == 0 || CheckCurrentConnectionDataIsEquals(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 1, 247, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS)) {
                                                    /* First, we are in generic/UWPB mode, we need to close current connection in order to create a new one right away */
                                                    CloseCurrentConnection();
                                                    /* Second, if it is equal, we keep de initial instance (So current ConnectionData instance) */
                                                    SaveAndCreateCurrentConnectionData(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 1, 247, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS); // Creating Connection
                                                    // Probes the ten addresses of block j on the
                                                    // connection just created.
                                                    for (int i = 1; i <= 10; i++) {
                                                        if (IsInAutoConnection) {
                                                            // Example: j = 2, i = 3 gives 23; j = 24, i = 8
                                                            // gives 248, which is skipped.
                                                            int probeAddress = i + 10 * j;
                                                            if (probeAddress <= 247) {
                                                                // connectedDevices is passed by ref, so whatever
                                                                // count FoundModbusDevice leaves there drives the
                                                                // reconnect condition above.
                                                                FoundModbusDevice(probeAddress, 11, 1, Endianness.ENDIANNESS_DONTCARE, ref connectedDevices, true, null, false);
                                                                // Each probe adds 0.01, and completion sets the
                                                                // value to 100 whatever it has reached.
                                                                AutoDiscoveryPercentage += 0.01;
                                                                // Records the probe just made so that polling can
                                                                // show where the scan is.
                                                                AutoReadAddress = probeAddress;
                                                                AutoBaud = auxBaud;
                                                                AutoParity = pair.Key;
                                                                AutoStopBits = pair.Value;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        } else { // connectionType == 50
                            // A single probe at 4800 8N1 with the address range fixed at 255-255.
                            int auxBaud = 4800;
                            KeyValuePair<string, int> pair = new KeyValuePair<string, int>("N", 1);
                            if (ConnectionData == null || connectedDevices == 0 || CheckCurrentConnectionDataIsEquals(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 255, 255, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS)) { // e.g.: we change from 3 to 50, the last connection was set, so we have to clean it and start again
                                CloseCurrentConnection();
                                SaveAndCreateCurrentConnectionData(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 255, 255, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS); // Creating Connection
                                // Retries are raised to 3 for this single probe and set back to 1
                                // afterwards. This relies on the connection just created having a
                                // Modbus master.
                                ConnectionData.GetModbusMaster().Transport.Retries = 3;
                                // Runs exactly once, with i = 255.
                                for (int i = 255; i <= 255; i++) { 
                                    if (IsInAutoConnection) {
                                        int uwpbAdd = i;
                                        FoundModbusDevice(uwpbAdd, 11, 1, Endianness.ENDIANNESS_DONTCARE, ref connectedDevices, true, null, false);
                                        AutoDiscoveryPercentage += 0.01;
                                        AutoReadAddress = uwpbAdd;
                                        AutoBaud = auxBaud;
                                        AutoParity = pair.Key;
                                        AutoStopBits = pair.Value;
                                        Console.WriteLine("readAdd: " + uwpbAdd + " - " + auxBaud + " - " + pair.Key + " - " + pair.Value + " - FOUND DEVICES: " + connectedDevices);
                                    }
                                }
                                ConnectionData.GetModbusMaster().Transport.Retries = 1;
                            }
                        }
                    } else { // connectionType == 30
                        // One connection at 115200 8N1, probing every address from 1 to 247 in
                        // order.
                        int auxBaud = 115200;
                        KeyValuePair<string, int> pair = new KeyValuePair<string, int>("N", 1);
                        if (ConnectionData == null || connectedDevices == 0 || CheckCurrentConnectionDataIsEquals(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 1, 247, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS)) { // e.g.: we change from 3 to 50, the last connection was set, so we have to clean it and start again
                            CloseCurrentConnection();
                            SaveAndCreateCurrentConnectionData(comPort, 502, auxBaud, pair.Key, 8, pair.Value, 1, 247, (int)CM_Timeouts.AUTOSCAN_RESPONSE_TIMEOUT_MS); // Creating Connection
                            for (int i = 1; i <= 247; i++) {
                                if (IsInAutoConnection) {
                                    int probeAddress = i;
                                    if (probeAddress <= 247) {
                                        FoundModbusDevice(probeAddress, 11, 1, Endianness.ENDIANNESS_DONTCARE, ref connectedDevices, true, null, false);
                                        AutoDiscoveryPercentage += 0.01;
                                        AutoReadAddress = probeAddress;
                                        AutoBaud = auxBaud;
                                        AutoParity = pair.Key;
                                        AutoStopBits = pair.Value;
                                        Console.WriteLine("readAdd: " + probeAddress + " - " + auxBaud + " - " + pair.Key + " - " + pair.Value + " - FOUND DEVICES: " + connectedDevices);
                                    }
                                }
                            }
                        }
                    }
                    // Also reached when a stop request cleared the flag mid-scan. The thread body
                    // in ModbusAutoConnect clears the flag afterwards.
                    AutoDiscoveryPercentage = 100;
                    return;
                }
                IsInAutoConnection = false;
                return;
            }
        }
        /// <summary>
        /// Kept so that ModbusAutoConnectStop can Join the running scan.
        /// </summary>
        private System.Threading.Thread AutoConnection_Thread { get; set; }

        /// <summary>
        /// Starts the auto-discovery on its own thread; when it ends, the connection keeps the
        /// address range of what was found.
        /// </summary>
        internal void ModbusAutoConnect(ref QueryCallback result, JObject parsedJson)
        {
            // The old connection is destroyed and the status set to Connecting before the thread
            // starts. The flag is raised first so the thread's check sees true and the first
            // status reply already shows the scan running.
            ModbusAutoConnect request = parsedJson.ToObject<ModbusAutoConnect>();
            DestroyConnection();
            Connection.GetInstance().ConnectionStatus = ConnectionStatusEnum.Connecting;
            IsInAutoConnection = true;
            AutoConnection_Thread = new System.Threading.Thread(() =>
            {
                // After the scan, the flag is cleared and the address range fixed. The status
                // becomes Connected if ConnectedDevices has any entry, otherwise Disconnected.
                AutoDiscoveryProgress(request.port, request.isOptoprog, request.connectionType);
                IsInAutoConnection = false;
                ConDevice.FixAutoconnectAddressRange();
                ConDevice.ConnectionStatus = ConDevice.ConnectedDevices.Any() ? ConnectionStatusEnum.Connected : ConnectionStatusEnum.Disconnected;
            });
            AutoConnection_Thread.Start();
            // Returns a status snapshot at once without waiting for the scan.
            ModbusAutoConnectStatus(ref result);
        }

        internal void ModbusAutoConnectStatus(ref QueryCallback result)
        {
            // FoundDevice is refreshed from the device list before serializing. The anonymous
            // object's property names become the JSON keys.
            FoundDevice = ConDevice.ConnectedDevices.Count;
            result.Success = JsonConvert.SerializeObject(new { IsInAutoConnection, AutoDiscoveryPhase, AutoDiscoveryPercentage, AutoReadAddress, AutoBaud, AutoParity, AutoStopBits, FoundDevice });
        }

        internal void ModbusAutoConnectStop(ref QueryCallback result)
        {
            // Clearing the flag makes the scan loops exit at their next check. Join then blocks
            // until the current probe and the post-scan steps finish, and the ?. covers a scan
            // that was never started.
            IsInAutoConnection = false;
            AutoConnection_Thread?.Join();
            ModbusAutoConnectStatus(ref result);
        }
        #endregion Autoconnection

        /// <summary>
        /// Each access fetches the Connection singleton again.
        /// </summary>
        private Connection ConDevice => Connection.GetInstance();

        /// <summary>
        /// This method and RestoreTempTimeout do nothing when there is no connection or it has no
        /// Modbus master.
        /// </summary>
        private void IncreaseTempTimeout() {
            if (ConnectionData != null && ConnectionData.GetModbusMaster() != null) {
                ConnectionData.IncreaseTempTimeout();
            }
        }

        private void RestoreTempTimeout() {
            if (ConnectionData != null && ConnectionData.GetModbusMaster() != null) {
                ConnectionData.RestoreTempTimeout();
            }
        }
    }
}
