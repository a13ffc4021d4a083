/*
 * Scans for Modbus devices and reports what it finds through a QueryCallback that is passed by
 * reference. ModbusConnect branches on device type. A GENERIC request aimed at an IP address walks
 * an IP range. It sends progress JSON to the caller's payload callback and stores the found
 * devices in the database. A serial GENERIC request probes an address range, UWPA probes one
 * address, and UWP_BRIDGE hands the scan to a background thread and returns at once.
 * ModbusTCPCheck probes a given list of network devices one at a time and returns the connection
 * parameters of those that answered. Both methods first tear down any existing connection, then
 * reset the shared abort and done flags and the FoundDevice counter, and keep the payload for
 * later callback calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using JALREREN.Electron.Wrapper.Database;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.ModbusConnection;
using System.Linq;
using System.Threading;

#nullable enable
namespace JALREREN.Electron.Wrapper.Manager
{
    public partial class Modbus
    {
        private bool DoneModbusConnect_UwpBridge
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the caller's payload from the current request. When it is not null, it is called
        /// through dynamic dispatch with the QueryCallback, so the caller receives progress updates
        /// while a network scan is still running.
        /// </summary>
        private object? ModbusConnectPayload
        {
            get;
            set;
        }

        /// <summary>
        /// Runs a device scan for the given type and leaves the outcome in result. The result is
        /// either progress or status JSON, a device count, or an error. The payload is kept in
        /// ModbusConnectPayload so that progress can be pushed back during a network scan.
        /// </summary>
        internal void ModbusConnect(ref QueryCallback result, DeviceType type, JObject jsonRequest, ref object? payload)
        {
            // Clears any previous connection and resets the abort and done flags before scanning.
            // Without this, a stale abort request would end the new scan on its first pass.
            this.DestroyConnection();
            Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Connecting;
            this.AbortModbusConnect = false;
            this.DoneModbusConnect = false;
            // Re-parses the request text into its own JObject, and every ToObject call below reads
            // from that object. The UWP_BRIDGE thread also captures it.
            JObject parsedJson = JObject.Parse(jsonRequest.ToString());
            this.IsInModbusManualRequest = true;
            int foundDevices = 0;
            this.FoundDevice = foundDevices;
            this.ModbusConnectPayload = payload;
            ModbusConnectBase modbusConnectBase = parsedJson.ToObject<ModbusConnectBase>();
            // Decides from the port field whether the request targets an IP address. This chooses
            // between the network and serial paths and also controls the final reply block.
            bool isTcpConnection = Utils.GetIfIpAddress(modbusConnectBase.port);
            ModbusConnectGeneral connectionParams = parsedJson.ToObject<ModbusConnectGeneral>();
            int min_address = connectionParams.min_address;
            int max_address = connectionParams.max_address;
            // Treats a request with no range but a single address as a one-address range. For
            // example, min 0, max 0 and address 5 give a serial scan of 5..5. These adjusted
            // locals are used only by the serial loop.
            if (min_address == 0 && max_address == 0 && connectionParams.address != 0)
            {
                min_address = connectionParams.address;
                max_address = connectionParams.address;
            }
            if (type == DeviceType.GENERIC)
            {
                // Opens the initial connection with the request's own min_address and max_address
                // and 8 data bits. A false return skips all scanning and sets "No port found".
                if (this.CreateConnection(connectionParams.port, connectionParams.ipPort, connectionParams.baud_rate, connectionParams.parity, 8, connectionParams.stop_bits, connectionParams.min_address, connectionParams.max_address, connectionParams.timeout, ref foundDevices))
                {
                    this.FoundDevice = foundDevices;
                    this.WaitForResource();
                    // Pairs each in-memory ConnectedDevice with the database record built for it,
                    // so each record's ID can be copied back after insertion.
                    List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>> deviceTables = new List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>>();
                    if (isTcpConnection)
                    {
                        List<JALREREN.Electron.Wrapper.Database.Device> tcpDevices = new List<JALREREN.Electron.Wrapper.Database.Device>();
                        ModbusConnectTCP tcpConnectionParams = parsedJson.ToObject<ModbusConnectTCP>();
                        ModbusConnectStatusTCP modbusConnectStatus = new ModbusConnectStatusTCP()
                        {
                            Status = ModbusConnectStatusEnum.Initializing,
                            Progress = 0,
                            FoundedDevices = this.FoundDevice,
                            Port = tcpConnectionParams.ipPort
                        };
                        // Builds the IP walker from the start address, portTo and the Modbus
                        // address range.
                        TCPAddressLooper tcpAddressLooper = new TCPAddressLooper(tcpConnectionParams.port, tcpConnectionParams.portTo, tcpConnectionParams.min_address, tcpConnectionParams.max_address);
                        // Advances the looper once before its range properties are read and before
                        // the loop's first GetLoopingIpAddress test. After that, the loop advances
                        // it again only at the end of each pass.
                        tcpAddressLooper.GetNext();
                        modbusConnectStatus.Address = tcpAddressLooper.AddressMin;
                        modbusConnectStatus.MaxIpAddress = tcpAddressLooper.IpMax.ToString();
                        modbusConnectStatus.MinIpAddress = tcpAddressLooper.IpMin.ToString();
                        // Sends an Initializing status with progress 0 and the IP bounds before
                        // any probe runs. A null payload means no progress is reported.
                        result.Success = JsonConvert.SerializeObject(modbusConnectStatus);
                        object? callback = this.ModbusConnectPayload;
                        if (callback != null)
                            ((dynamic)callback).Invoke(result);
                        modbusConnectStatus.Status = ModbusConnectStatusEnum.Scanning;
                        // Runs one pass per IP until the looper yields a null or empty address, or
                        // until a flag stops it.
                        while (!string.IsNullOrEmpty(tcpAddressLooper.GetLoopingIpAddress()))
                        {
                            // On abort, destroys the connection, clears the flag and returns at
                            // once. In that case no final status is written and nothing is stored
                            // in the database.
                            if (this.AbortModbusConnect)
                            {
                                ConnectionData?.DestroyConnection();
                                this.AbortModbusConnect = false;
                                return;
                            }
                            else if (this.DoneModbusConnect)
                            {
                                break;
                            }
                            else
                            {
                                // Network probes always use Modbus address 1. A zero min or max is
                                // replaced by 1, and because this changes connectionParams, the
                                // replacement stays for every later IP.
                                tcpConnectionParams.address = 1;
                                this.FoundDevice = foundDevices;
                                if (connectionParams.min_address == 0)
                                {
                                    connectionParams.min_address = tcpConnectionParams.address;
                                }
                                if (connectionParams.max_address == 0)
                                {
                                    connectionParams.max_address = tcpConnectionParams.address;
                                }
                                // Opens a connection to the current IP. Baud rate 0 and a null
                                // parity are passed because these serial settings play no part
                                // over the network.
                                if (this.CreateConnection(tcpAddressLooper.GetLoopingIpAddress(), tcpConnectionParams.ipPort, 0, null, 8, connectionParams.stop_bits, connectionParams.min_address, connectionParams.max_address, connectionParams.timeout, ref foundDevices))
                                {
                                    this.WaitForResource();
                                    // With the bridge option on, the probe targets the looper's
                                    // current address, or 0 when it has none, and the record is
                                    // typed as a bridged device. Otherwise address 1 is probed and
                                    // the record is a generic meter.
                                    if (connectionParams.isTcpBridgeEnabled)
                                    {
                                        // Any exception from the probe is swallowed, so a failing
                                        // IP is skipped and the scan moves on to the next one.
                                        try
                                        {
                                            this.FoundModbusDevice(tcpAddressLooper.CurrentAddress.GetValueOrDefault(), 0xb, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, true, tcpAddressLooper.GetLoopingIpAddress(), false);
                                            // FoundDevice still holds the count from before the
                                            // probe, and foundDevices is updated through ref. For
                                            // example, 2 before and 3 after means this IP
                                            // answered, so a record is built.
                                            if (this.FoundDevice < foundDevices)
                                            {
                                                tcpDevices.Add(new JALREREN.Electron.Wrapper.Database.Device()
                                                {
                                                    DeviceTypeID = DeviceTypeIDEnum.Bridged_UWP_Device,
                                                    BridgeID = null,
                                                    Address = tcpAddressLooper.CurrentAddress.GetValueOrDefault(),
                                                    Port = tcpAddressLooper.GetLoopingIpAddress(),
                                                    Speed = connectionParams.ipPort,
                                                    Parity = null,
                                                    StopBits = null,
                                                    Timeout = connectionParams.timeout
                                                });
                                                // Pairs the newest ConnectedDevice with the newest
                                                // record. This assumes a successful probe appended
                                                // its device to the end of
                                                // ConDevice.ConnectedDevices.
                                                deviceTables.Add(new KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>(Enumerable.Last(this.ConDevice.ConnectedDevices), Enumerable.Last(tcpDevices)));
                                            }
                                            this.FoundDevice = foundDevices;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // Probes the fixed address 1 on the current IP.
                                            this.FoundModbusDevice(tcpConnectionParams.address, 0xb, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, true, tcpAddressLooper.GetLoopingIpAddress(), false);
                                            if (this.FoundDevice < foundDevices)
                                            {
                                                tcpDevices.Add(new JALREREN.Electron.Wrapper.Database.Device()
                                                {
                                                    DeviceTypeID = DeviceTypeIDEnum.Generic_Meter,
                                                    BridgeID = null,
                                                    Address = 1,
                                                    Port = tcpAddressLooper.GetLoopingIpAddress(),
                                                    Speed = connectionParams.ipPort,
                                                    Parity = null,
                                                    StopBits = null,
                                                    Timeout = connectionParams.timeout
                                                });
                                                // Pairs the newest connected device with the generic
                                                // meter record just added.
                                                deviceTables.Add(new KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>(Enumerable.Last(this.ConDevice.ConnectedDevices), Enumerable.Last(tcpDevices)));
                                            }
                                            this.FoundDevice = foundDevices;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                this.FoundDevice = foundDevices;
                                // Reports the IP and address just handled, the running count and
                                // the progress. The status switches to ScanAborted if an abort
                                // arrived during this pass.
                                modbusConnectStatus.CurrentIpAddress = tcpAddressLooper.GetLoopingIpAddress();
                                modbusConnectStatus.Address = tcpAddressLooper.GetLoopingAddress();
                                modbusConnectStatus.FoundedDevices = this.FoundDevice;
                                // The int cast drops any fraction of the looper's progress value.
                                modbusConnectStatus.Progress = (int)tcpAddressLooper.LoopProgress();
                                modbusConnectStatus.Status = (this.AbortModbusConnect ? ModbusConnectStatusEnum.ScanAborted : ModbusConnectStatusEnum.Scanning);
                                result.Success = JsonConvert.SerializeObject(modbusConnectStatus);
                                callback = this.ModbusConnectPayload;
                                if (callback != null)
                                    ((dynamic)callback).Invoke(result);
                                // Pauses 100 ms between IPs before advancing the looper to the
                                // next one.
                                Thread.Sleep(100);
                                tcpAddressLooper.GetNext();
                            }
                        }
                        // The completed or aborted status is only stored in result and is not
                        // pushed through the payload callback. The caller reads it when the method
                        // returns.
                        modbusConnectStatus.Progress = (int)tcpAddressLooper.LoopProgress();
                        modbusConnectStatus.Status = (this.AbortModbusConnect ? ModbusConnectStatusEnum.ScanAborted : ModbusConnectStatusEnum.ScanCompleted);
                        result.Success = JsonConvert.SerializeObject(modbusConnectStatus);
                        // If anything was found, records the scanned IP bounds on the TCP
                        // connection, replaces the temporary connection rows, and stores each
                        // found device. Otherwise the status becomes Disconnected.
                        if (this.FoundDevice > 0)
                        {
                            ((ConnectionTCP)this.ConnectionData).IpAddressMin = modbusConnectStatus.MinIpAddress;
                            ((ConnectionTCP)this.ConnectionData).IpAddressMax = modbusConnectStatus.MaxIpAddress;
                            // Temporary connection rows are deleted before the new devices are
                            // inserted, so stored rows from earlier scans do not stay alongside
                            // this scan's results.
                            JALREREN.Electron.Wrapper.Database.Device.DeleteTempConnections();
                            foreach (JALREREN.Electron.Wrapper.Database.Device item in tcpDevices)
                            {
                                item.ConnectionID = null;
                                item.InsertDevice();
                            }
                            // Runs after all inserts and copies each stored record's ID onto its
                            // paired connected device.
                            foreach (KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device> device in deviceTables)
                            {
                                device.Key.DatabaseId = device.Value.ID;
                            }
                            Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Connected;
                        }
                        else
                        {
                            Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Disconnected;
                        }
                    }
                    else
                    {
                        // Probes every address from min to max inclusive. For example, 3..5 probes
                        // 3, 4 and 5. If min is greater than max, nothing is probed.
                        int address = min_address;

                        while (address <= max_address)
                        {
                            this.FoundModbusDevice(address, 0xb, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, false, null, false);
                            this.FoundDevice = foundDevices;
                            address++;
                        }
                    }
                }
                else
                {
                    result.SetError(QueryCallback.CodeEnum.Error, "No port found");
                }
            }
            else if (type == DeviceType.UWPA)
            {
                // UWPA opens and probes only the single request address, using it as both the
                // minimum and maximum of the range.
                if (this.CreateConnection(connectionParams.port, connectionParams.ipPort, connectionParams.baud_rate, connectionParams.parity, 8, connectionParams.stop_bits, connectionParams.address, connectionParams.address, connectionParams.timeout, ref foundDevices))
                {
                    this.WaitForResource();
                    this.FoundModbusDevice(connectionParams.address, 0xb, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, false, null, false);
                    this.FoundDevice = foundDevices;
                }
                else
                {
                    result.SetError(QueryCallback.CodeEnum.Error, "No port found");
                }
            }
            else if (type == DeviceType.UWP_BRIDGE)
            {
                // Aborts any bridge scan thread still running before starting a new one.
                if (this.ModbusConnectUwpBridge_Thread != null)
                {
                    this.ModbusConnectUwpBridge_Thread.Abort();
                }

                // The thread runs ModbusConnectUwpBridge with the captured count, the TCP flag and
                // the parsed request. This method does not wait for it.
                this.ModbusConnectUwpBridge_Thread = new Thread(() =>
                {
                    this.ModbusConnectUwpBridge(ref foundDevices, isTcpConnection, parsedJson);
                });

                this.ModbusConnectUwpBridge_Thread.Start();

                // Returns an Initializing status at once. The bridge thread carries on with the
                // actual scan.
                ModbusConnectStatusTCP modbusConnectStatus = new ModbusConnectStatusTCP()
                {
                    Status = ModbusConnectStatusEnum.Initializing,
                    Progress = 0,
                    FoundedDevices = 0
                };

                result.Success = JsonConvert.SerializeObject(modbusConnectStatus);
            }
            // Clears the manual-request flag. For UWP_BRIDGE this happens while the background
            // thread may still be scanning.
            this.IsInModbusManualRequest = false;
            // The device-count reply and the final status apply to serial GENERIC scans and to UWPA
            // probes. Network GENERIC scans already set the status and send their final reply above.
            if (type == DeviceType.UWPA || (type == DeviceType.GENERIC && !isTcpConnection))
            {
                if (foundDevices > 0)
                {
                    // Builds the reply with doubled braces so that braces appear literally in the
                    // output. For example, 2 devices give {"devicesCount":2}.
                    result.Success = string.Format(CultureInfo.InvariantCulture, "{{\"devicesCount\":{0}}}", foundDevices);
                    Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Connected;
                }
                else
                {
                    // An error already set ("No port found") stays.
                    if (!result.IsError)
                    {
                        result.SetError(QueryCallback.CodeEnum.Error, "no device found");
                    }
                    Connection.GetInstance().ConnectionStatus = ModbusConnection.ConnectionStatusEnum.Disconnected;
                }
            }
        }

        /// <summary>
        /// Probes each entry of devicesToWrite on its own IP and address. It returns the connection
        /// parameters of the devices that answered, or an error when none did.
        /// </summary>
        internal void ModbusTCPCheck(ref QueryCallback result, DeviceType type, JObject jsonRequest, ref object? payload)
        {
            this.DestroyConnection();
            Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Connecting;
            this.AbortModbusConnect = false;
            this.DoneModbusConnect = false;
            JObject parsedRequest = JObject.Parse(jsonRequest.ToString());
            this.IsInModbusManualRequest = true;
            int foundDevices = 0;
            this.FoundDevice = foundDevices;
            this.ModbusConnectPayload = payload;
            ModbusTCPCheckData modbusParams = parsedRequest.ToObject<ModbusTCPCheckData>();
            List<DeviceConnectionParameters> recoveryConnectionParams = new List<DeviceConnectionParameters>();
            List<JALREREN.Electron.Wrapper.Database.Device> tcpDevices = new List<JALREREN.Electron.Wrapper.Database.Device>();
            List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>> deviceTables = new List<KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>>();
            foreach (WriteDevices device in modbusParams.devicesToWrite)
            {
                ModbusConnectStatusTCP modbusConnectStatus = new ModbusConnectStatusTCP();
                modbusConnectStatus.Status = ModbusConnectStatusEnum.Initializing;
                modbusConnectStatus.Progress = 0;
                modbusConnectStatus.FoundedDevices = this.FoundDevice;
                modbusConnectStatus.Port = modbusParams.ipPort;
                // Each device gets its own connection with baud rate 0 and stop bits 0, and uses
                // its address as both ends of the range. A device whose connection fails is
                // skipped without an error.
                if (this.CreateConnection(device.ipAddress, modbusParams.ipPort, 0, modbusParams.parity, 8, 0, device.address, device.address, modbusParams.timeout, ref foundDevices))
                {
                    this.FoundDevice = foundDevices;
                    this.WaitForResource();
                    ModbusConnectTCP connectionParams = parsedRequest.ToObject<ModbusConnectTCP>();
                    this.WaitForResource();
                    try
                    {
                        // Only a device whose probe returns true is echoed back. The entry takes
                        // the request's device fields and the shared ipPort, parity and timeout.
                        if (this.FoundModbusDevice(device.address, 0xb, 1, Constants.Endianness.ENDIANNESS_DONTCARE, ref foundDevices, true, device.ipAddress, false))
                        {
                            recoveryConnectionParams.Add(new DeviceConnectionParameters()
                            {
                                address = device.address,
                                deviceIDCode = device.deviceIDCode,
                                deviceName = device.deviceName,
                                endianness = device.endianness,
                                firmwareRevision = device.firmwareRevision,
                                firmwareVersion = device.firmwareVersion,
                                instanceId = device.instanceId,
                                ipAddress = device.ipAddress,
                                ipPort = modbusParams.ipPort,
                                parity = modbusParams.parity,
                                series = device.series,
                                timeout = modbusParams.timeout
                            });
                        }
                        if (this.FoundDevice < foundDevices)
                        {
                            tcpDevices.Add(new JALREREN.Electron.Wrapper.Database.Device()
                            {
                                DeviceTypeID = DeviceTypeIDEnum.Bridged_UWP_Device,
                                BridgeID = null,
                                Address = device.address,
                                Port = device.ipAddress,
                                Speed = modbusParams.ipPort,
                                Parity = null,
                                StopBits = null,
                                Timeout = modbusParams.timeout
                            });
                            deviceTables.Add(new KeyValuePair<ConnectedDevice, JALREREN.Electron.Wrapper.Database.Device>(Enumerable.Last(this.ConDevice.ConnectedDevices), Enumerable.Last(tcpDevices)));
                        }
                        this.FoundDevice = foundDevices;
                        // Snapshots the connected devices before the per-device connection is
                        // destroyed, then re-adds fresh copies. This keeps the list holding every
                        // device found so far as the loop moves on to the next entry.
                        List<ConnectedDevice> connectedDeviceCopy = new List<ConnectedDevice>(this.ConDevice.ConnectedDevices);
                        this.DestroyConnection();
                        foreach (ConnectedDevice connected in connectedDeviceCopy)
                        {
                            this.ConDevice.ConnectedDevices.Add(new ConnectedDevice(connected.Address, connected.IpAddress, connected.DeviceID, connected.FirmwareVersion, connected.FirmwareRevision));
                        }
                        // Each per-device pass ends Disconnected with cleared flags. Only the
                        // final count below can raise the status to Connected.
                        Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Disconnected;
                        this.AbortModbusConnect = false;
                        this.DoneModbusConnect = false;
                    }
                    catch
                    {
                        this.DestroyConnection();
                        Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Disconnected;
                        this.AbortModbusConnect = false;
                        this.DoneModbusConnect = false;
                    }
                }
            }
            // The reply is the JSON list of parameters for the devices that responded. This list
            // may hold fewer entries than foundDevices counts.
            if (foundDevices > 0)
            {
                result.Success = JsonConvert.SerializeObject(recoveryConnectionParams);
                Connection.GetInstance().ConnectionStatus = Wrapper.ModbusConnection.ConnectionStatusEnum.Connected;
            }
            else
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Nessun device trovato");
            }
        }

        /// <summary>
        /// Holds the thread running the UWP_BRIDGE scan, so a later UWP_BRIDGE request can abort it
        /// before starting a new one.
        /// </summary>
        private Thread? ModbusConnectUwpBridge_Thread
        {
            get;
            set;
        }
    }
}
