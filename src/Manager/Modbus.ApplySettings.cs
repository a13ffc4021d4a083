using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NModbus;
using NModbus.Serial;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using JALREREN.Electron.Wrapper.JsonClassSupport;

namespace JALREREN.Electron.Wrapper.Manager
{
    public partial class Modbus
    {

        internal void DeviceApplyOfflineSettings(ref QueryCallback result, JObject parsedJson)
        {
            var data = parsedJson.ToObject<ModbusDeviceRequest>();

            Constants.Endianness endianness = Utils.GetCurrentEndianness(data.device_endianness);
            uint slaveId = Convert.ToUInt32(data.device_address);

            uint bulkWriteLength = data.bulkWriteLength != null ? Convert.ToUInt32(data.bulkWriteLength) : 120;
            bool bulkWrite = data.bulkWriteLength != null;
            int failCounter = 0;

            bool writeSuccessful = true;
            List<string> lstFails = new List<string>();

            List<OfflineWriteErrors> listErrorsWrite = new List<OfflineWriteErrors>();

            int globalCountErrors = 0;

            // Everything from here on works on the device under the "DeviceApplySettings" lock,
            // the rebuild of a link that the request carries included.
            LockResource("DeviceApplySettings");
            try
            {
                // Parity "@" marks a request that carries its own TCP connection. A failed connect
                // returns without running any command.
                if (data.connectionParameters != null && data.connectionParameters.parity == "@")
                {
                    //creo connessione
                    DestroyConnection();
                    Connection.GetInstance().ConnectionStatus = ModbusConnection.ConnectionStatusEnum.Connecting;
                    AbortModbusConnect = false;
                    DoneModbusConnect = false;
                    Thread.Sleep(300);
                    int id = 0;
                    if (CreateConnection(
                        data.connectionParameters.ipAddress,
                        data.connectionParameters.ipPort ?? default(int),
                        0,
                        data.connectionParameters.parity,
                        8,
                        0,
                        (int)slaveId,
                        (int)slaveId,
                        data.connectionParameters.timeout,
                        ref id
                    ))
                    {
                        /*connection successfull -> continue */
                        ModbusConnectTCP connpars = parsedJson.ToObject<ModbusConnectTCP>();                    
                    }
                    else
                    {
                        //connection failed _> support automatic end connect state
                        result.SetError(QueryCallback.CodeEnum.Error, "Failed to write value");
                        return;
                    }
                }

                //preCommands
                foreach (var command in data.preCommands)
                {
                    bool commOk = false;
                    int retryCounter = 0;
                    while (!commOk && retryCounter < Constants.ModbusFailureRetry)
                    {
                        // Each pre-command is a hex register address that gets the value 1. Every
                        // failed attempt grows the temporary timeout.
                        commOk = WriteSingleRegister((ushort)slaveId, Convert.ToInt32(command, 16), 1, endianness);
                        if (!commOk)
                        {
                            IncreaseTempTimeout();
                        }
                        retryCounter++;
                    }

                    // The command is reported as failed when no attempt succeeded. The timeout is
                    // reset only on the other branch.
                    if (!commOk)
                    {
                        globalCountErrors++;
                        listErrorsWrite.Add(new OfflineWriteErrors { value = "1", address = command, deviceAddress = slaveId });
                        lstFails.Add(string.Format(CultureInfo.InvariantCulture, "Failed setting value {0} to register {1}. Device: {2}.", 1, command, slaveId));
                    }
                    else
                    {
                        RestoreTempTimeout();
                    }

                }
                //preRequests
                foreach (var command in data.preRequests)
                {
                    // Pre-requests are written once. Key and value are both hex, and the result is not
                    // checked.
                    WriteSingleRegister((ushort)slaveId, (ushort)Convert.ToInt32(command.Key, 16), Convert.ToInt32(command.Value.value, 16), endianness);
                }

                if (bulkWrite)
                {
                    // Only entries without updateProps go into the bulk map. The flagged ones are
                    // written later through UpdatePropsValue.
                    foreach (var range in BuildRegistersMap(data.values.Where(p => string.IsNullOrEmpty(p.Value.updateProps)).ToDictionary(p => p.Key, p => p.Value), bulkWriteLength, true))
                    {
                        // Each range starts with its own retries.
                        failCounter = 0;
                        int startAddress = range.Key;
                        // The first chunk is capped at bulkWriteLength. For example, a range
                        // 0x100..0x1F3 (500 registers) with a length of 120 starts with 120 registers.
                        int length = Math.Min((range.Value + 1 - startAddress), (int)bulkWriteLength);
                        int currentHoldingRegister = range.Key;
                        int currentHoldingRegisterLength = 0;

                        while (length > 0)
                        {
                            List<ushort> bulk = new List<ushort>();
                            int currentBulkStart = 0;

                            while (currentBulkStart < length)
                            {
                                currentHoldingRegister = startAddress + currentBulkStart;
                                // Keys containing "NAN" are never matched, and only the first value at
                                // the current address is taken.
                                var pair = data.values.Where(p => !p.Key.ToString().ToUpper().Contains("NAN") && Convert.ToInt32(p.Value.address, 16) == currentHoldingRegister).FirstOrDefault();

                                int address = Convert.ToInt32(pair.Value.address, 16);
                                var lenght = pair.Value.length;
                                // Here the length is read as decimal, while the precondition length on
                                // line 416 is read as hex. The default is one register.
                                currentHoldingRegisterLength = pair.Value.length != null ? Convert.ToInt32(pair.Value.length) : 1;
                                var format = pair.Value.format;
                                var value = pair.Value.value;

                                // Only values whose address lies inside the current range add words to
                                // the bulk.
                                if (range.Key <= address && address <= range.Value)
                                {
                                    List<ushort> words = PrepareDataToWrite(format, lenght, value, endianness);
                                    bulk.AddRange(words);
                                }

                                // The cursor moves by the value's register count, so a two-register
                                // value skips the next address.
                                currentBulkStart += currentHoldingRegisterLength;
                            }


                            //write
                            if (WriteMultipleRegisters((ushort)slaveId, (ushort)startAddress, bulk.ToArray(), endianness))
                            {
                                //shift start
                                startAddress += length;

                                //get next length
                                length = Math.Min(range.Value + 1 - startAddress, (int)bulkWriteLength);

                                //reset fail counter
                                failCounter = 0;
                                RestoreTempTimeout();
                            }
                            else
                            {
                                //retry with small length
                                length = Math.Max(length / 2, 1);

                                //increment fail counter
                                if (length > 1 ? failCounter > Constants.ModbusFailureRetry : ++failCounter > Constants.ModbusFailureRetry)
                                {
                                    writeSuccessful = false;

                                    if (failCounter >= Constants.ModbusFailureRetry)
                                    {
                                        globalCountErrors++;

                                        //push value
                                        listErrorsWrite.Add(new OfflineWriteErrors { value = "1", address = range.Key.ToString("X"), deviceAddress = slaveId });
                                        lstFails.Add(string.Format(CultureInfo.InvariantCulture, "Failed setting value {0} to register {1}. Device: {2}.", 1, range.Key, slaveId));

                                        // Once the limit is hit, the whole range is reported under its
                                        // start address and the rest of it is abandoned.
                                        break;
                                    }
                                }
                                else
                                {
                                    IncreaseTempTimeout();
                                }
                            }
                        }

                    }
                    // The timeout grown by failed chunks is reset once after all ranges.
                    RestoreTempTimeout();
                    if (writeSuccessful)
                    {
                        result.Success = "Everything done";
                    }
                    else
                    {
                        result.SetError(QueryCallback.CodeEnum.Error, "Errore scrittura dati");
                    }
                }
                else
                {
                    // Without bulkWriteLength, each word is sent with its own write function call to
                    // consecutive addresses.
                    foreach (var pair in data.values.Where(p => string.IsNullOrEmpty(p.Value.updateProps)).ToDictionary(p => p.Key, p => p.Value))
                    {

                        int address = Convert.ToInt32(pair.Value.address, 16);
                        var lenght = pair.Value.length;
                        if (pair.Value.length != null)
                        {
                            var lengthHex = Convert.ToInt32(pair.Value.length);
                        }
                        var format = pair.Value.format;
                        var value = pair.Value.value;

                        List<ushort> words = PrepareDataToWrite(format, lenght, value, endianness);

                        int delta = 0;

                        foreach (var d in words)
                        {
                            bool commOk = false;
                            int retryCounter = 0;
                            while (!commOk && retryCounter < Constants.ModbusFailureRetry)
                            {
                                commOk = WriteSingleRegister((ushort)slaveId, address + delta, d, endianness);
                                if (!commOk)
                                {
                                    IncreaseTempTimeout();
                                }
                                else
                                {
                                    // The offset moves on only after a successful write, so a failed
                                    // word is retried at the same address.
                                    delta++;
                                    retryCounter = 0;
                                }
                                retryCounter++;
                            }

                            // A word that used up its retries records the whole value, using its
                            // original value and hex address.
                            if (retryCounter >= Constants.ModbusFailureRetry)
                            {
                                globalCountErrors++;
                                listErrorsWrite.Add(new OfflineWriteErrors { value = pair.Value.value, address = pair.Value.address, deviceAddress = slaveId });
                                lstFails.Add(string.Format(CultureInfo.InvariantCulture, "Failed setting value {0} to register {1}. Device: {2}.", pair.Value.value, pair.Value.address, slaveId));
                            }
                            else
                            {
                                RestoreTempTimeout();
                            }
                        }
                    }
                }

                //postCommands
                foreach (var command in data.postCommands)
                {
                    bool commOk = false;
                    int retryCounter = 0;
                    while (!commOk && retryCounter < Constants.ModbusFailureRetry)
                    {
                        commOk = WriteSingleRegister((ushort)slaveId, Convert.ToInt32(command, 16), 1, endianness);
                        if (!commOk)
                        {
                            IncreaseTempTimeout();
                        }
                        retryCounter++;
                    }

                    if (!commOk)
                    {
                        globalCountErrors++;
                        listErrorsWrite.Add(new OfflineWriteErrors { value = "1", address = command, deviceAddress = slaveId });
                        lstFails.Add(string.Format(CultureInfo.InvariantCulture, "Failed setting value {0} to register {1}. Device: {2}.", 1, command, slaveId));
                    }
                    else
                    {
                        RestoreTempTimeout();
                    }
                }
                //postRequests
                foreach (var command in data.postRequests)
                {
                    WriteSingleRegister((ushort)slaveId, (ushort)Convert.ToInt32(command.Key, 16), Convert.ToInt32(command.Value.value, 16), endianness);
                }

                //resetCommands
                foreach (var resetCommand in data.resetCommands)
                {
                    // An entry is skipped only when both its key and its value are empty.
                    if (!(String.IsNullOrEmpty(resetCommand.Key) && String.IsNullOrEmpty(resetCommand.Value.value)))
                    {
                        bool commOk = false;
                        int retryCounter = 0;

                        try
                        {
                            // Reset commands get four attempts more than the other commands. Any
                            // exception ends this command's attempts silently.
                            while (!commOk && retryCounter < Constants.ModbusFailureRetry + 4)
                            {
                                if (resetCommand.Value.only10xFunction)
                                {
                                    // Here the value is parsed as decimal and always sent LSW.
                                    // only10xFunction selects function 0x10 (write multiple) with one
                                    // word instead of a single-register write.
                                    commOk = WriteMultipleRegisters(data.device_address, Convert.ToInt32(resetCommand.Key, 16), new ushort[] { (ushort)Convert.ToInt32(resetCommand.Value.value) }, Constants.Endianness.ENDIANNESS_LSW);
                                    if (!commOk)
                                    {
                                        IncreaseTempTimeout();
                                        retryCounter++;
                                    }
                                }
                                else
                                {
                                    commOk = WriteSingleRegister(data.device_address, Convert.ToInt32(resetCommand.Key, 16), Convert.ToInt32(resetCommand.Value.value), Constants.Endianness.ENDIANNESS_LSW);
                                    if (!commOk)
                                    {
                                        IncreaseTempTimeout();
                                        retryCounter++;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The timeout is reset after every reset entry, including skipped ones.
                    RestoreTempTimeout();
                }

                //write single values
                foreach (var elem in (from p in data.values
                                      where !string.IsNullOrEmpty(p.Value.updateProps) && p.Value.updateProps != "address"
                                      select p))
                {
                    // Entries flagged with updateProps skip the bulk and per-register paths and are
                    // written one at a time here. Each is followed by a 500 ms pause.
                    UpdatePropsValue(ref slaveId, elem.Value, endianness, data.instanceId);
                    Thread.Sleep(500);
                }
                //write single address
                foreach (var elem in (from p in data.values
                                      where !string.IsNullOrEmpty(p.Value.updateProps) && p.Value.updateProps == "address"
                                      select p))
                {
                    // The address change runs last because UpdatePropsValue can change slaveId through
                    // ref, and nothing after it should still talk to the old address.
                    UpdatePropsValue(ref slaveId, elem.Value, endianness, data.instanceId);
                    Thread.Sleep(500);
                }

                //remove if is MID
                List<OfflineWriteErrors> offlineValues = new List<OfflineWriteErrors>();
                // Duplicate errors are dropped as OfflineWriteErrors compares them.
                foreach (var error in listErrorsWrite.Distinct())
                {
                    // Errors whose address is described as "MID" are left out of the report. Addresses
                    // without a description are always reported.
                    if (data.errorsDescription.ContainsKey(error.address))
                    {
                        if (!data.errorsDescription[error.address].Equals("MID"))
                        {
                            offlineValues.Add(error);
                        }
                    }
                    else
                    {
                        offlineValues.Add(error);
                    }
                
                }
            

                if (offlineValues.Any())
                {
                    // The error text is the JSON array of values that could not be written.
                    result.SetError(QueryCallback.CodeEnum.Error, JsonConvert.SerializeObject(offlineValues));
                }
                else
                {
                    result.Success = "Everything done";
                }            
            }
            finally
            {
                UnLockResource("DeviceApplySettings");
            }
        }


        internal void DeviceApplySettings(ref QueryCallback result, JObject parsedJson)
        {
            var data = parsedJson.ToObject<ModbusDeviceRequest>();

            Constants.Endianness endianness = Utils.GetCurrentEndianness(data.device_endianness);
            uint slaveId = Convert.ToUInt32(data.device_address);

            uint bulkWriteLength = data.bulkWriteLength != null ? Convert.ToUInt32(data.bulkWriteLength) : 120;
            bool bulkWrite = data.bulkWriteLength != null;
            // Address updates run before everything else here, so every later read and write uses
            // the new slave id that UpdatePropsValue hands back through the ref argument.
            int failCounter = 0;

            bool writeSuccessful = true;

            LockResource("DeviceApplySettings");
            try
            {

                
                //write single values
                foreach (var elem in (from p in data.values
                                      where !string.IsNullOrEmpty(p.Value.updateProps) && p.Value.updateProps != "address"
                                      select p))
                {
                    UpdatePropsValue(ref slaveId, elem.Value, endianness, data.instanceId);
                    Thread.Sleep(500);
                }
                //write single address
                foreach (var elem in (from p in data.values
                                      where !string.IsNullOrEmpty(p.Value.updateProps) && p.Value.updateProps == "address"
                                      select p))
                {
                    UpdatePropsValue(ref slaveId, elem.Value, endianness, data.instanceId);
                    Thread.Sleep(500);
                }

                //precondition
                var preconditions = new Dictionary<string, ushort[]>();
                // Only the first entry for a register is used. Its current words are saved, and the
                // temporary value (hex) is written only if the read succeeded.
                foreach (var pre in data.precondition)
                {
                    if (!preconditions.ContainsKey(pre.Key))
                    {
                        // Precondition length is parsed as hex, and one register is read when no
                        // length is given.
                        var conditionValue = ReadHoldingRegisters((ushort)slaveId, (ushort)Convert.ToInt32(pre.Key, 16), pre.Value.length != null ? Convert.ToInt32(pre.Value.length, 16) : 1, endianness);
                        if (conditionValue.Key)
                        {
                            preconditions.Add(pre.Key, conditionValue.Value);
                            // The temporary value is written without checking whether the write
                            // succeeded. It is still restored later.
                            WriteSingleRegister((ushort)slaveId, (ushort)Convert.ToInt32(pre.Key, 16), Convert.ToInt32(pre.Value.tempConditionValue, 16), endianness);
                        }
                    }
                }

                //preRequests
                foreach (var command in data.preRequests)
                {
                    WriteSingleRegister((ushort)slaveId, (ushort)Convert.ToInt32(command.Key, 16), Convert.ToInt32(command.Value.value, 16), endianness);
                }

                if (bulkWrite)
                {
                    // Unlike the offline path, every value goes into the bulk map, including those
                    // already written through UpdatePropsValue.
                    foreach (var range in BuildRegistersMap(data.values, bulkWriteLength, true))
                    {
                        int startAddress = range.Key;
                        int length = Math.Min((range.Value + 1 - startAddress), (int)bulkWriteLength);
                        int currentHoldingRegister = range.Key;
                        int currentHoldingRegisterLength = 0;

                        while (length > 0)
                        {
                            List<ushort> bulk = new List<ushort>();
                            int currentBulkStart = 0;

                            while (currentBulkStart < length)
                            {
                                currentHoldingRegister = startAddress + currentBulkStart;
                                // The first value whose hex address equals the current register is
                                // used. No keys are filtered here.
                                var pair = data.values.Where(p => Convert.ToInt32(p.Value.address, 16) == currentHoldingRegister).FirstOrDefault();

                                int address = Convert.ToInt32(pair.Value.address, 16);
                                var lenght = pair.Value.length;
                                currentHoldingRegisterLength = pair.Value.length != null ? Convert.ToInt32(pair.Value.length) : 1;
                                var format = pair.Value.format;
                                var value = pair.Value.value;

                                if (range.Key <= address && address <= range.Value)
                                {
                                    List<ushort> words = PrepareDataToWrite(format, lenght, value, endianness);
                                    bulk.AddRange(words);
                                }

                                currentBulkStart += currentHoldingRegisterLength;
                            }

                        
                            //write
                            if (WriteMultipleRegisters((ushort)slaveId, (ushort)startAddress, bulk.ToArray(), endianness))
                            {
                                //shift start
                                startAddress += length;

                                //get next length
                                length = Math.Min(range.Value + 1 - startAddress, (int)bulkWriteLength);

                                //reset fail counter
                                failCounter = 0;
                                RestoreTempTimeout();
                            }
                            else
                            {
                                //retry with small length
                                length = Math.Max(length / 2, 1);

                                //increment fail counter
                                if (++failCounter >= Constants.ModbusFailureRetry)
                                {
                                    writeSuccessful = false;

                                    //skip rest and continue
                                    startAddress += length;
                                    length = Math.Min(range.Value + 1 - startAddress, (int)bulkWriteLength);


                                    RestoreTempTimeout();
                                }
                                else
                                {
                                    // The bulk is rebuilt on the next pass for the smaller length.
                                    bulk.Clear();
                                    IncreaseTempTimeout();
                                }
                            }
                        }
                    }
                    RestoreTempTimeout();
                }
                else
                {
                    foreach (var pair in data.values)
                    {
                        // Entries with updateProps were already written at the start, so they are
                        // skipped here.
                        if (string.IsNullOrEmpty(pair.Value.updateProps))
                        {
                            int address = Convert.ToInt32(pair.Value.address, 16);
                            var lenght = pair.Value.length;
                            if (pair.Value.length != null)
                            {
                                var lengthHex = Convert.ToInt32(pair.Value.length);
                            }
                            var format = pair.Value.format;
                            var value = pair.Value.value;

                            List<ushort> words = PrepareDataToWrite(format, lenght, value, endianness);

                            int delta = 0;

                            foreach (var d in words)
                            {
                                bool commOk = false;
                                int retryCounter = 0;
                                while (!commOk && retryCounter < Constants.ModbusFailureRetry)
                                {
                                    commOk = WriteSingleRegister((ushort)slaveId, address + delta, d, endianness);
                                    if (!commOk)
                                    {
                                        IncreaseTempTimeout();
                                        retryCounter++;
                                    }
                                    else
                                    {
                                        delta++;
                                        retryCounter = 0;
                                    }
                                }

                                // A word that runs out of retries marks the call unsuccessful, but the
                                // loop goes on with the next word.
                                if (retryCounter >= Constants.ModbusFailureRetry)
                                {
                                    failCounter++;
                                    writeSuccessful = false;
                                }
                                else
                                {
                                    RestoreTempTimeout();
                                }
                            }
                        }
                    }
                }

                //precondition restore
                foreach (var pre in preconditions)
                {                
                    // Saved precondition words are written back with one multi-register write each.
                    // This happens after the data writes and before the post-requests.
                    WriteMultipleRegisters((ushort)slaveId, (ushort)Convert.ToInt32(pre.Key, 16), pre.Value, endianness);
                }

                //postRequests
                foreach (var command in data.postRequests)
                {
                    // Post-requests are written once, with hex key and value and no retry.
                    WriteSingleRegister((ushort)slaveId, (ushort)Convert.ToInt32(command.Key, 16), Convert.ToInt32(command.Value.value, 16), endianness);
                }


                // Only a true/false outcome is reported here, with no list of which values failed.
                if (writeSuccessful)
                {
                    result.Success = "Everything done";
                }
                else
                {
                    result.SetError(QueryCallback.CodeEnum.Error, "Errore scrittura dati");
                }
            }
            finally
            {
                UnLockResource("DeviceApplySettings");
            }
        }

    }
}
