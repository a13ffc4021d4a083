/*
 * Serves device-level requests for the Modbus manager: reconnecting the current link, probing a
 * LoRa module, reading and decoding a JSON-described set of holding registers, reading file
 * records, sending a reset command, changing connection parameters, and handling the
 * manual-connect flags. Requests arrive as a JObject that is turned into a request class, and each
 * method reports back through the QueryCallback passed by reference, either as a JSON or text
 * success value or as an error. All methods work on the shared ConnectionData. TestLoraConnection
 * and DeviceReadValues hold a named resource lock around their reads, and DeviceDoReset raises a
 * temporary timeout while it retries and then restores it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using static JALREREN.Electron.Wrapper.DeviceParameters;

namespace JALREREN.Electron.Wrapper.Manager
{

    public partial class Modbus
    {
        /// <summary>
        /// Tears down the current transport, builds it again with CreateConnection, and for the
        /// bridge RTU type sends the serial settings to the bridge.
        /// </summary>
        internal void Reconnect()
        {
            // For a serial connection only the port is closed, and any exception from Close is
            // ignored so the reconnect still goes ahead.
            if (ConnectionData is ModbusConnection.ConnectionRTU)
            {
                ModbusConnection.ConnectionRTU data = ConnectionData as ModbusConnection.ConnectionRTU;
                try
                {
                    data.SerialPort.Close();
                }
                catch (Exception) { }
            }
            else if (ConnectionData is ModbusConnection.ConnectionUWPBridgeBase)
            {
                ModbusConnection.ConnectionUWPBridgeBase data = ConnectionData as ModbusConnection.ConnectionUWPBridgeBase;
                // The started flag is cleared before Stop is called and Stop's exceptions are
                // ignored, so the flag reads false even if stopping fails.
                data.IsBridgeAlreadyStartedWebAPI = false;
                try
                {
                    data.Stop();
                }
                catch (Exception) { }
            }


            // The state returned here decides only whether IsConnected is called below; a failed
            // creation is not reported to the caller.
            ModbusConnection.CreateConnectionState connectState = ConnectionData.CreateConnection();
            // The bridge RTU parameters are written whatever state CreateConnection returned,
            // using the minimum Modbus address, baud, parity, stop bits, timeout and port from the
            // connection data.
            if (ConnectionData is ModbusConnection.ConnectionUWPBridgeRTU)
            {
                ModbusConnection.ConnectionUWPBridgeRTU data = ConnectionData as ModbusConnection.ConnectionUWPBridgeRTU;
                ModbusWriteUwpRtuParameters(
                    data.MinModbusAddress,
                    data.Baud, data.Parity,
                    data.StopBits,
                    data.Timeout,
                    data.ConnectionPort.ToString()
                    );
            }

            // IsConnected is called only after a successful creation, and its return value is not
            // used here.
            if (connectState == ModbusConnection.CreateConnectionState.OK)
            {
                ConnectionData.IsConnected();
            }
        }

        /// <summary>
        /// Reads one holding register from the bridge device address and reports the LoRa module as
        /// connected only when it holds one of two accepted values.
        /// </summary>
        internal void TestLoraConnection(ref QueryCallback result)
        {
            LockResource("TestLoraConnection");
            // Reads a single register at address 11 with no word-order handling, because only one
            // word is involved.
            KeyValuePair<bool, ushort[]> resultRead = ReadHoldingRegisters(
                Constants.UWPA_DEVICE_ADDRESS,
                11,
                1,
                Constants.Endianness.ENDIANNESS_DONTCARE);
            if (resultRead.Key)
            {
                ushort deviceConnected = resultRead.Value[0];
                // Any value other than these two, and any failed read, gives the same error
                // message.
                if (deviceConnected == 1664 || deviceConnected == 1665)
                {
                    result.Success = "LoRa connesso";
                }
                else
                {
                    result.SetError(QueryCallback.CodeEnum.Error, "LoRa non connesso");
                }
            }
            else
            {
                result.SetError(QueryCallback.CodeEnum.Error, "LoRa non connesso");
            }
            // The lock taken at the start is released here, after the result has been set.
            UnLockResource("TestLoraConnection");
        }

        /// <summary>
        /// Reads every register entry of the request from one device and decodes each entry by its
        /// format and length into a typed response item. The whole list is then returned as a JSON
        /// array. Each entry produces exactly one item, with success "false" when the read or the
        /// decoding fails.
        /// </summary>
        internal void DeviceReadValues(ref QueryCallback result, JObject parsedJson)
        {
            ModbusDeviceRequest modbusDeviceRequest = parsedJson.ToObject<ModbusDeviceRequest>();
            Constants.Endianness deviceEndianness = Utils.GetCurrentEndianness(modbusDeviceRequest.device_endianness);
            // The address is converted to uint here but is cast to ushort for each read, so only
            // its low 16 bits reach ReadHoldingRegisters.
            uint deviceAddress = Convert.ToUInt32(modbusDeviceRequest.device_address);
            List<ModbusResponseItem> response = new List<ModbusResponseItem>();
            LockResource("DeviceReadValues");
            try
            {
                // Caches readings by their hex address string. Only entries whose key contains
                // ".scaleFactor" add to it, but any later entry with the same address string
                // reuses the cached words instead of reading the device again.
                Dictionary<string, ushort[]> scaleFactorReadings = new Dictionary<string, ushort[]>();
                foreach (var item in modbusDeviceRequest.registers)
                {
                    // The length string is parsed as hex and defaults to one register when absent.
                    // For example, "10" reads 16 registers, while the decoding below compares the
                    // raw string with "4" and "2".
                    int length = item.Value.length != null ? Convert.ToInt32(item.Value.length, 16) : 1;
                    KeyValuePair<bool, ushort[]> readValues;
                    //controllo richiesta già effettuata sullo stesso address
                    if (scaleFactorReadings.ContainsKey(item.Value.address))
                    {
                        // A cached reading is reused as it is, even if the current entry asks for
                        // a different length. A shorter cached array then falls into the success
                        // "false" branches below.
                        readValues = new KeyValuePair<bool, ushort[]>(true, scaleFactorReadings[item.Value.address]);
                    }
                    else
                    {
                        readValues = ReadHoldingRegisters((ushort)deviceAddress, (ushort)Convert.ToInt32(item.Value.address, 16), (ushort)length, deviceEndianness);
                    }
                    //memorizzo rilevazione con scalefactor
                    if (readValues.Key && item.Key.Contains(".scaleFactor") && !scaleFactorReadings.ContainsKey(item.Value.address))
                    {
                        // Only successful readings are cached, and only the first one for a given
                        // address, so a failed scale-factor read is tried again by the next entry
                        // with that address.
                        scaleFactorReadings.Add(item.Value.address, readValues.Value);
                    }
                    // This decimal form of the address is what every response item reports, while
                    // the hex string is what was read.
                    int addressDec = DeviceParameters.Utils.GetAddressByStringInt32(item.Value.address);
                    // A failed read or an empty array yields a success "false" item and a console
                    // line showing the address in hex and in decimal.
                    if (readValues.Key && readValues.Value.Length > 0)
                    {
                        // A missing or empty format is decoded as a signed integer.
                        if (string.IsNullOrEmpty(item.Value.format) || item.Value.format == "INT")
                        {
                            // Lengths are matched as exact strings, so any length other than "4"
                            // or "2", including an absent one, decodes just the first register.
                            if (item.Value.length == "4")
                            {
                                if (readValues.Value.Length >= 4)
                                {
                                    // The four registers are combined with the lowest word first; with
                                    // MSW the first word is the highest, as PrepareDataToWrite sends
                                    // them. Example: words {1, 0, 0, 0} give 1, and 2^48 with MSW.
                                    Int64 buildValue = readValues.Value[0] + readValues.Value[1] * (Int64)Math.Pow(2, 16) + readValues.Value[2] * (Int64)Math.Pow(2, 32) + readValues.Value[3] * (Int64)Math.Pow(2, 48);
                                    if (deviceEndianness == Constants.Endianness.ENDIANNESS_MSW)
                                    {
                                        buildValue = readValues.Value[3] + readValues.Value[2] * (Int64)Math.Pow(2, 16) + readValues.Value[1] * (Int64)Math.Pow(2, 32) + readValues.Value[0] * (Int64)Math.Pow(2, 48);
                                    }
                                    response.Add(new ModbusResponseItemInt64()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    // Fewer than four words, for example when a shorter cached
                                    // reading was reused, gives a failed item instead of an
                                    // exception.
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }
                            else if (item.Value.length == "2")
                            {
                                if (readValues.Value.Length >= 2)
                                {
                                    // Two words are combined with the low word first. In the
                                    // default unchecked context a high word of 0x8000 or above
                                    // wraps into a negative int, which gives the signed 32-bit
                                    // value. For example, words {0xFFFF, 0xFFFF} yield -1.
                                    Int32 buildValue = readValues.Value[0] + readValues.Value[1] * (Int32)Math.Pow(2, 16);
                                    // Two-word integers are swapped for both MSW and MSB, whereas
                                    // the four-word case above swaps only for MSW.
                                    if (deviceEndianness == Constants.Endianness.ENDIANNESS_MSW || deviceEndianness == Constants.Endianness.ENDIANNESS_MSB)
                                    {
                                        buildValue = readValues.Value[1] + readValues.Value[0] * (Int32)Math.Pow(2, 16);
                                    }
                                    response.Add(new ModbusResponseItemInt()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }
                            else
                            {
                                if (readValues.Value.Length >= 1)
                                {
                                    // The cast to Int16 sign-extends the single word, so 0xFFFF is
                                    // reported as -1 and 0x7FFF as 32767.
                                    Int32 buildValue = (Int16)readValues.Value[0];
                                    response.Add(new ModbusResponseItemInt()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }
                        }
                        else if (item.Value.format == "UINT")
                        {
                            if (item.Value.length == "4")
                            {
                                if (readValues.Value.Length >= 4)
                                {
                                    // This uses the same word order as the signed 64-bit case: the
                                    // lowest word first, the highest first with MSW.
                                    UInt64 buildValue = readValues.Value[0] + readValues.Value[1] * (UInt64)Math.Pow(2, 16) + readValues.Value[2] * (UInt64)Math.Pow(2, 32) + readValues.Value[3] * (UInt64)Math.Pow(2, 48);
                                    if (deviceEndianness == Constants.Endianness.ENDIANNESS_MSW)
                                    {
                                        buildValue = readValues.Value[3] + readValues.Value[2] * (UInt64)Math.Pow(2, 16) + readValues.Value[1] * (UInt64)Math.Pow(2, 32) + readValues.Value[0] * (UInt64)Math.Pow(2, 48);
                                    }
                                    response.Add(new ModbusResponseItemUInt64()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }
                            else if (item.Value.length == "2")
                            {
                                if (readValues.Value.Length >= 2)
                                {
                                    // The high word is promoted to int before the shift, so a
                                    // value of 0x8000 or above becomes negative. The unchecked
                                    // cast to UInt32 keeps its bits, so words {1, 0x8000} with LSW
                                    // give 2147483649.
                                    UInt32 buildValue = readValues.Value[0] + (UInt32)((readValues.Value[1]) << 16);
                                    if (deviceEndianness == Constants.Endianness.ENDIANNESS_MSW || deviceEndianness == Constants.Endianness.ENDIANNESS_MSB)
                                    {
                                        buildValue = readValues.Value[1] + (UInt32)((readValues.Value[0]) << 16);
                                    }
                                    response.Add(new ModbusResponseItemUInt()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }
                            else
                            {
                                if (readValues.Value.Length >= 1)
                                {
                                    // An unsigned single register is zero-extended, so 0xFFFF
                                    // stays 65535.
                                    UInt32 buildValue = readValues.Value[0];
                                    response.Add(new ModbusResponseItemUInt()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = buildValue
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                            }

                        }
                        else if (item.Value.format == "FLOAT")
                        {
                            // A float needs exactly two words; any words beyond the first two are
                            // ignored.
                            if (readValues.Value.Length >= 2)
                            {
                                byte[] buffer = new byte[4];
                                // LSW places word 0 in the low bytes of the little-endian buffer
                                // that BitConverter reads. MSW, MSB (as for integers and as
                                // PrepareDataToWrite sends floats) and DONTCARE place word 1 there.
                                if (deviceEndianness == Constants.Endianness.ENDIANNESS_LSW)
                                {
                                    buffer[0] = (byte)readValues.Value[0];
                                    buffer[1] = (byte)(readValues.Value[0] >> 8);
                                    buffer[2] = (byte)readValues.Value[1];
                                    buffer[3] = (byte)(readValues.Value[1] >> 8);
                                }
                                else
                                {
                                    buffer[0] = (byte)readValues.Value[1];
                                    buffer[1] = (byte)(readValues.Value[1] >> 8);
                                    buffer[2] = (byte)readValues.Value[0];
                                    buffer[3] = (byte)(readValues.Value[0] >> 8);
                                }
                                double floatValue = BitConverter.ToSingle(buffer, 0);
                                // The single value is widened to double and rounded to three
                                // decimals with Math.Round's default midpoint-to-even rule. For
                                // example, 0.1f, which widens to about 0.10000000149, is reported
                                // as 0.1.
                                floatValue = Math.Round(floatValue, 3);
                                // Bit patterns that decode to NaN or infinity are reported as
                                // failed items rather than serialized as non-numeric JSON values.
                                if (Double.IsNaN(floatValue) || Double.IsInfinity(floatValue))
                                {
                                    response.Add(new ModbusResponseItem()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "false"
                                    });
                                }
                                else
                                {
                                    response.Add(new ModbusResponseItemFloat()
                                    {
                                        key = item.Key,
                                        address = addressDec,
                                        success = "true",
                                        value = floatValue
                                    });
                                }
                            }
                            else
                            {
                                response.Add(new ModbusResponseItem()
                                {
                                    key = item.Key,
                                    address = addressDec,
                                    success = "false"
                                });
                            }
                        }
                        else if (item.Value.format == "SEC1")
                        {
                            // SEC1 entries always report the string "0" with success "true",
                            // without looking at the words that were read.
                            response.Add(new ModbusResponseItemString()
                            {
                                key = item.Key,
                                address = addressDec,
                                success = "true",
                                value = "0"
                            });
                        }
                        else
                        {
                            // Any other format string gives a failed item even though the read
                            // succeeded.
                            response.Add(new ModbusResponseItem()
                            {
                                key = item.Key,
                                address = addressDec,
                                success = "false"
                            });
                        }
                    }
                    else
                    {
                        response.Add(new ModbusResponseItem()
                        {
                            key = item.Key,
                            address = addressDec,
                            success = "false"
                        });
                        Console.WriteLine("ERROR ON READ DATA - " + item.Value.address + " - " + Convert.ToInt32(item.Value.address, 16).ToString());
                    }
                }
                // The response list keeps the order of the request's register entries.
                result.Success = JsonConvert.SerializeObject(response);
            }
            finally
            {
                // Releasing the lock in finally keeps it from staying held when an exception is
                // thrown, for example by Convert.ToInt32 on an address or length that is not valid
                // hex.
                UnLockResource("DeviceReadValues");
            }
        }

        /// <summary>
        /// Validates a file-record read against frame size and index limits, reads the records, and
        /// returns a JSON object keyed by record number. Each value is the list of 16-bit words for
        /// that record.
        /// </summary>
        internal void DeviceReadDatabaseRecords(ref QueryCallback result, JObject parsedJson)
        {
            // Check if the read file record response will exceed modbus frame size (253 bytes)
            var deviceInfo = parsedJson.ToObject<WM40DatabaseDownload>();
            // Each record adds two header bytes plus two bytes per word, and five more bytes frame
            // the response. For example, length 60 with 2 records gives 3 + 122*2 + 2 = 249 and is
            // accepted, while 3 records give 371 and are refused.
            if((3 + (2 + 2 * deviceInfo.length) * deviceInfo.records_number + 2) > 253)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Attempting to read too many records: response can't be bigger than 253 bytes");
                return;
            }
            // Record indexes are capped at 9999. The request is refused if its last record,
            // record plus records_number minus one, exceeds that cap, so record 9990 with 10
            // records is still accepted.
            if(deviceInfo.record + deviceInfo.records_number - 1 > 9999)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Attempting to read records over max index 9999");
                return;
            }
            // More than 120 records are refused unless the record length is 4095.
            if(deviceInfo.records_number > 120 && deviceInfo.length != 4095)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "ERROR Trying to read to too many file records");
                return;
            }
            // The device address is cast to UInt16, and LSW is passed for the read regardless of
            // the device's configured order.
            var records = ReadMultipleFileRecord((UInt16)deviceInfo.device_address, deviceInfo.file, deviceInfo.record, deviceInfo.length, deviceInfo.records_number, Constants.Endianness.ENDIANNESS_LSW);
            // An empty byte array is how a failed read shows up here, so it is turned into an
            // error without parsing.
            if(records.Length == 0)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Error on reading database");
                return;
            }
            else
            {
                // The first two bytes (the first record's length and reference type) are dropped
                // so that index 0 lands on the first data byte of the first record.
                records = records.Where((item, index) => index > 1).ToArray(); //remove useless data
                // Keys are decimal record numbers counting up from the first requested record. For
                // example, record 100 with 3 records gives "100", "101" and "102".
                Dictionary<string, List<int>> finalResponse = new Dictionary<string, List<int>>();
                for (int record = 0; record < deviceInfo.records_number; record++)
                {
                    string recordString = (deviceInfo.record + record).ToString();
                    if(!finalResponse.ContainsKey(recordString))
                        finalResponse.Add(recordString, new List<int>());
                    /// <summary>
                    /// Each record takes (length + extra_length) words, that is twice as many
                    /// bytes, in the trimmed buffer. The extra words are included in each record's
                    /// list. For example, length 3 with extra_length 1 gives a stride of 8 bytes
                    /// per record.
                    /// </summary>
                    int responseLength = (deviceInfo.length + deviceInfo.extra_length) * 2;
                    for (int position = 0; position < responseLength; position += 2)
                    {
                        int index = record * ((deviceInfo.length + deviceInfo.extra_length) * 2) + position;
                        // Each pair of bytes is read high byte first, so bytes 0x12 and 0x34 give
                        // 0x1234 = 4660.
                        if (records.Length >= index + 2)
                        {
                            //MSB first
                            int bytesChunk = int.Parse(records[index].ToString("X2") + records[index + 1].ToString("X2"), System.Globalization.NumberStyles.HexNumber);
                            finalResponse[recordString].Add(bytesChunk);
                        }
                        else if (records.Length >= index)
                        {
                            // When fewer than two bytes are left at this index, a 0 word is added.
                            // Past the end of the buffer nothing is added, so the last records'
                            // lists can come out shorter.
                            int value = 0x00;
                            finalResponse[recordString].Add(value);
                        }   
                    }
                }
                // The serialized object maps each record number string to its list of word values.
                result.Success = JsonConvert.SerializeObject(finalResponse);
            }
        }

        /// <summary>
        /// Writes the reset value to the reset register, retrying with a longer timeout after each
        /// failure, and reports whether any attempt succeeded.
        /// </summary>
        internal void DeviceDoReset(ref QueryCallback result, JObject parsedJson)
        {
            DeviceDoReset deviceDoReset = parsedJson.ToObject<DeviceDoReset>();
            bool connectResult = false;
            int commandAttemptsCounter = 0;
            // The loop stops at the first success or after ModbusFailureRetry + 4 failed attempts.
            // With 3 retries configured, for example, that is at most 7 attempts.
            while (!connectResult && commandAttemptsCounter < Constants.ModbusFailureRetry + 4)
            {
                // When only10xFunction is set, the value is sent as a one-register write-multiple
                // (function 0x10) instead of a write-single-register request. The reset address is
                // parsed as hex in both cases.
                if (deviceDoReset.only10xFunction)
                {
                    connectResult = WriteMultipleRegisters(
                        deviceDoReset.device_address,
                        Convert.ToInt32(deviceDoReset.reset_address, 16),
                        new ushort[] { (ushort)Convert.ToInt32(deviceDoReset.send) },
                        Constants.Endianness.ENDIANNESS_LSW);
                    if (!connectResult)
                    {
                        // Each failure lengthens the temporary timeout before the next attempt.
                        // The timeout is restored only once, after the loop.
                        IncreaseTempTimeout();
                        commandAttemptsCounter++;
                    }
                }
                else
                {
                    connectResult = WriteSingleRegister(
                        deviceDoReset.device_address,
                        Convert.ToInt32(deviceDoReset.reset_address, 16),
                        Convert.ToInt32(deviceDoReset.send),
                        Constants.Endianness.ENDIANNESS_LSW);
                    if (!connectResult)
                    {
                        IncreaseTempTimeout();
                        commandAttemptsCounter++;
                    }
                }
            }
            // The timeout is restored whether the reset succeeded or not.
            RestoreTempTimeout();
            if (connectResult)
            {
                result.Success = "Reset applicato";
            }
            else
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Error on set reset");
            }
        }

        /// <summary>
        /// Applies new connection settings from updatingProps, and for TCP and RTU connections also
        /// an optional new device address. The connection is torn down, the settings are changed,
        /// the device list is cleared, and the connection is built again with its address range
        /// narrowed to the one device.
        /// </summary>
        internal void UpdateConnectionParameters(ref QueryCallback result, JObject parsedJson)
        {
            UpdateConnectionParameters data = parsedJson.ToObject<UpdateConnectionParameters>();
            if (data.updatingProps != null)
            {
                // updatingProps is turned back into text and parsed again, so it must hold a JSON
                // object; any other JSON token makes JObject.Parse throw.
                var updatingProps = JObject.Parse(data.updatingProps.ToString());
                int address = data.device_address;
                if (ConnectionData is ModbusConnection.ConnectionTCP)
                {
                    ModbusConnection.ConnectionTCP tcpConnection = ConnectionData as ModbusConnection.ConnectionTCP;
                    // The connection is destroyed before any property is applied, so the new IP or
                    // serial settings take effect only when CreateConnection runs again below.
                    ConnectionData.DestroyConnection();
                    foreach (KeyValuePair<String, JToken> keyValue in updatingProps)
                    {
                        string key = keyValue.Key;
                        string value = keyValue.Value.ToString();
                        // Keys are matched with String.Compare, which is case-sensitive; keys that
                        // match none of the branches are ignored.
                        if (String.Compare(key, "address") == 0)
                        {
                            int addressToUpdate = int.Parse(value);
                            // If the address update fails, an error is set and the old address is
                            // kept; the loop goes on with the other properties.
                            if (!Connection.GetInstance().UpdateDeviceAddress((uint)address, addressToUpdate))
                            {
                                result.SetError(QueryCallback.CodeEnum.Error, "Failed updating device's address");
                            }
                            else
                            {
                                address = addressToUpdate;
                            }
                        }
                        else
                        if (String.Compare(key, "ipaddresstoupdate") == 0)
                        {
                            // The new IP is stored on the connection object and used only when the
                            // connection is created again.
                            tcpConnection.IpAddress = value;
                        }
                    }
                    // After a one-second pause the list of known devices is cleared, so devices
                    // must be found again on the new connection.
                    System.Threading.Thread.Sleep(1000);
                    Connection.GetInstance().ConnectedDevices.Clear();
                    // Setting both bounds to the same value limits the address range to the single
                    // current device address.
                    ConnectionData.MinModbusAddress = ConnectionData.MaxModbusAddress = address;
                    ConnectionData.CreateConnection();
                    // The TCP success message is set only when no address update reported an
                    // error.
                    if (!result.IsError)
                    {
                        result.Success = "Ip change executed";
                    }
                }
                else
                if (ConnectionData is ModbusConnection.ConnectionRTU)
                {
                    ModbusConnection.ConnectionRTU rtuConnection = ConnectionData as ModbusConnection.ConnectionRTU;
                    ConnectionData.DestroyConnection();
                    foreach (KeyValuePair<String, JToken> keyValue in updatingProps)
                    {
                        string key = keyValue.Key;
                        string value = keyValue.Value.ToString();
                        if (String.Compare(key, "address") == 0)
                        {
                            int addressToUpdate = int.Parse(value);
                            // Unlike the TCP branch, this call passes true as its third argument,
                            // and the new address is adopted even when the call fails.
                            if (!Connection.GetInstance().UpdateDeviceAddress((uint)address, addressToUpdate, true))
                            {
                                result.SetError(QueryCallback.CodeEnum.Error, "Failed updating device's address");
                            }
                            address = addressToUpdate;
                        }
                        else
                        if (String.Compare(key, "baudRate") == 0)
                        {
                            rtuConnection.Baud = int.Parse(value);
                        }
                        else
                        if (String.Compare(key, "parity") == 0)
                        {
                            // Only the exact value "conf.connection.parity.no" selects no parity;
                            // every other value selects even parity.
                            rtuConnection.Parity = String.Compare(value, "conf.connection.parity.no") == 0 ? "N" : "E";
                        }
                        else
                        if (String.Compare(key, "stopBit") == 0)
                        {
                            // int.Parse throws on a non-numeric baud rate, stop bit or address,
                            // which leaves the method with the connection destroyed and not yet
                            // created again.
                            rtuConnection.StopBits = int.Parse(value);
                        }
                    }
                    System.Threading.Thread.Sleep(1000);
                    Connection.GetInstance().ConnectedDevices.Clear();
                    ConnectionData.MinModbusAddress = ConnectionData.MaxModbusAddress = address;
                    ConnectionData.CreateConnection();
                    // The RTU success message is set without checking result.IsError, so it is set
                    // even after an address update reported an error.
                    result.Success = "RTU connection change executed";
                }
                else
                if (ConnectionData is ModbusConnection.ConnectionUWPBridgeTCP)
                {
                    // For the bridge TCP type no properties are applied and the connection is not
                    // created again here; it is only destroyed and the device list is cleared.
                    ConnectionData.DestroyConnection();
                    System.Threading.Thread.Sleep(1000);
                    Connection.GetInstance().ConnectedDevices.Clear();
                    result.Success = "Ip change executed";
                }
                else
                {
                    // Connection types other than TCP, RTU and bridge TCP are refused, but only
                    // after updatingProps has been parsed.
                    result.SetError(QueryCallback.CodeEnum.Error, "Error on change connection");
                }
            }
            else
            {
                // A request without updatingProps changes nothing and returns an error.
                result.SetError(QueryCallback.CodeEnum.Error, "Error on IP change");
            }
        }

        internal void DeviceApplyOfflineConfig(ref QueryCallback result, JObject parsedJson)
        {
            // Hands the request unchanged to DeviceApplyOfflineSettings, which fills in the same
            // result.
            DeviceApplyOfflineSettings(ref result, parsedJson);
        }

        internal void ManualConnectDone(ref QueryCallback result)
        {
            // Leaves manual-request mode and marks the manual connect as completed and not
            // aborted; these flags are the state that ManualConnectCancel also changes.
            IsInModbusManualRequest = false;
            AbortModbusConnect = false;
            DoneModbusConnect = true;
            result.Success = "Manual Connect Done";
        }

        internal void ManualConnectQueryStatus(ref QueryCallback result, ref object payload)
        {
            // Returns the current FoundDevice value as JSON in the form {"foundDevices":N}. The
            // invariant culture keeps the number's formatting independent of the system locale.
            result.Success = String.Format(System.Globalization.CultureInfo.InvariantCulture, "{{\"foundDevices\":{0}}}", FoundDevice);
        }

        internal void ManualConnectCancel(ref QueryCallback result)
        {
            // The pending connect payload is dropped and the abort flag is raised before the
            // connection is torn down.
            ModbusConnectPayload = null;
            AbortModbusConnect = true;
            IsInModbusManualRequest = false;
            // The connection is destroyed first and its connection data closed afterwards,
            // followed by a short 100 ms pause before the cancel is reported.
            DestroyConnection();
            CloseCurrentConnectionData();
            System.Threading.Thread.Sleep(100);
            result.Success = "Connessione manuale annullata";
        }
    }
}
