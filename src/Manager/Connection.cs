/*
 * Keeps one shared registry of devices found on the bus and the current connection status, and
 * reports both to a front end. AddFoundDevice fills the device list, reading firmware registers
 * through the Modbus singleton. GetDevicesJSON serializes the list for display, and
 * FixAutoconnectAddressRange copies its address span into the Modbus connection data. The
 * ConnectionStatus setter filters repeated Disconnected reports and pushes each accepted change
 * through a stored payload's notify method. GetStatus with a payload also starts a background
 * thread that keeps asking the front end to check the connection. GetInstance must run first,
 * since it creates the device list.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.ModbusConnection;

#endregion

namespace JALREREN.Electron.Wrapper.Manager
{
    public class Connection
    {
        #region Variable

        /// <summary>
        /// Lazily created by GetInstance; every member works on this single object.
        /// </summary>
        private static Connection instance;
        /// <summary>
        /// Static and null until GetInstance first runs.
        /// </summary>
        private static List<ConnectedDevice> connectedDevices;
        private ConnectionStatusEnum connectionStatus;

        /// <summary>
        /// Fallback instance id for devices without a database id. It is never reset, so ids handed
        /// out by GetDevicesJSON keep growing across calls.
        /// </summary>
        private int instanceOnlineIdCounter = 1; // should be > 0
        /// <summary>
        /// Counts Disconnected requests that the status setter has not yet applied.
        /// </summary>
        private int _disconnectedIteractions = 0;
        /// <summary>
        /// Front-end object whose notify method receives status callbacks; once set, only replaced,
        /// by GetStatus.
        /// </summary>
        private dynamic PayloadConnectionStatus;

        #endregion

        #region Constructor

        private Connection() { }

        #region Getter Instance

        /// <summary>
        /// The first call starts the status at Disconnected and creates an empty device list.
        /// </summary>
        public static Connection GetInstance()
        {
            if (instance == null)
            {
                instance = new Connection();
                instance.connectionStatus = ConnectionStatusEnum.Disconnected;
                connectedDevices = new List<ConnectedDevice>();
            }
            return instance;
        }

        #endregion

        #endregion

        #region ConnectedDevices

        internal List<ConnectedDevice> ConnectedDevices
        {
            get { return connectedDevices; }
            set { connectedDevices = value; }
        }

        #endregion

        #region Getter Setter

        public ConnectionStatusEnum ConnectionStatus
        {
            get { return connectionStatus; }
            set
            {
                // Writing the current value does nothing and does not reset the counter. A value
                // other than Disconnected applies at once. Disconnected applies only after
                // RETRY_FOR_DISCONNECT_STATUS requests; e.g. with 3, the first two are counted and
                // ignored and the third applies. Counts carry over between separate attempts
                // because only an applied change resets them.
                if (connectionStatus != value)
                {
                    //Count to many iterations for connection disconnected
                    if ((value == ConnectionStatusEnum.Disconnected) && (_disconnectedIteractions < Constants.RETRY_FOR_DISCONNECT_STATUS))
                    {
                        _disconnectedIteractions++;
                    }

                    //Update connection status
                    if ((value != ConnectionStatusEnum.Disconnected) || (value == ConnectionStatusEnum.Disconnected && _disconnectedIteractions >= Constants.RETRY_FOR_DISCONNECT_STATUS))
                    {
                        _disconnectedIteractions = 0;
                        connectionStatus = value;
                        NotifyConnectionStatusGUI();
                    }
                }
            }
        }

        #endregion

        #region Connected Devices

        public string GetDevicesJSON(bool onlyLora)
        {
            List<JALREREN.Electron.Wrapper.JsonClassSupport.ConnectedDevice> listConDevices = new List<JALREREN.Electron.Wrapper.JsonClassSupport.ConnectedDevice>();
            foreach (ConnectedDevice connectedDevice in ConnectedDevices)
            {
                // A positive database id is used as is, otherwise the counter. The loop bumps the
                // counter until the id is unique in this list; e.g. two devices without database
                // ids and the counter at 1 get ids 1 and 2.
                int targetId = connectedDevice.DatabaseId > 0 ? connectedDevice.DatabaseId : instanceOnlineIdCounter;
                while (listConDevices.Where(x => x.InstanceId == targetId).ToList().Count > 0)
                {
                    instanceOnlineIdCounter += 1;
                    targetId = instanceOnlineIdCounter;
                }

                int deviceAddress = connectedDevice.Address;
                // For addresses above 247 with a database id, the address stored in the database
                // is reported instead. If the lookup fails, the raw address is kept. The JSON
                // carries both the raw and the resolved address.
                if (deviceAddress > 247)                
                {
                    if (connectedDevice.DatabaseId > 0)
                    {
                        JALREREN.Electron.Wrapper.Database.Device dbDevice = new JALREREN.Electron.Wrapper.Database.Device();
                        if (dbDevice.GetDevice(connectedDevice.DatabaseId))
                        {
                            deviceAddress = dbDevice.Address;
                        }
                    }
                }

                listConDevices.Add(new JALREREN.Electron.Wrapper.JsonClassSupport.ConnectedDevice(
                        targetId,
                        connectedDevice.Address,
                        deviceAddress,
                        connectedDevice.IpAddress,
                        connectedDevice.DeviceID,
                        connectedDevice.FirmwareVersion,
                        connectedDevice.FirmwareRevision
                    )
                );
            }

            return Newtonsoft.Json.JsonConvert.SerializeObject(listConDevices);
        }

        /// <summary>
        /// Returns true when deviceCode is a known device template and false otherwise. The pruning
        /// below runs in either case.
        /// </summary>
        public bool AddFoundDevice(int deviceAddress, int deviceCode)
        {
            JsonDevice jsonDevice = JsonDevice.GetInstance();

            // Remove every device whose type ID is not 1664
            foreach (ConnectedDevice dev in ConnectedDevices.ToArray())
            {
                if (dev.DeviceID != 1664)
                {
                    ConnectedDevices.Remove(dev);
                }
            }

            // -1 marks a firmware value that could not be read.
            int fwVersion = -1; 
            int fwRevision = -1; 
            if (jsonDevice.DicAvailableDevices.ContainsKey(deviceCode))
            {
                Device deviceTemplate = jsonDevice.DicAvailableDevices[deviceCode];                
                if (deviceTemplate.firmware != null)
                {
                    if (deviceTemplate.firmware != null && deviceTemplate.firmware.version != null)
                    {
                        // The register address is the template's string parsed as hexadecimal. One
                        // register is read, and a failed read leaves the value at -1.
                        KeyValuePair<bool, ushort[]> rspFwVersion = Modbus.GetInstance().ReadHoldingRegisters(deviceAddress, (ushort)Convert.ToInt32(deviceTemplate.firmware.version, 16), 1, Constants.Endianness.ENDIANNESS_DONTCARE);
                        if (rspFwVersion.Key)
                        {
                            fwVersion = rspFwVersion.Value[0];
                        }
                    }

                    if (deviceTemplate.firmware != null &&
                        deviceTemplate.firmware.revision != null)
                    {
                        KeyValuePair<bool, ushort[]> rspFwRevision = Modbus.GetInstance().ReadHoldingRegisters(deviceAddress, (ushort)Convert.ToInt32(deviceTemplate.firmware.revision, 16), 1, Constants.Endianness.ENDIANNESS_DONTCARE);
                        if (rspFwRevision.Key)
                        {
                            fwRevision = rspFwRevision.Value[0];
                        }
                    }
                }
            }

            if (jsonDevice.DicAvailableDevices.ContainsKey(deviceCode))
            {
                // Devices added here have no IP address.
                ConnectedDevice device = new ConnectedDevice(deviceAddress, null, deviceCode, fwVersion, fwRevision);  
                // Contains uses the overridden Equals, so a device with the same address and type
                // code is not added twice. The method still returns true.
                if (!ConnectedDevices.Contains(device))
                {
                    ConnectedDevices.Add(device);
                }
                
                return true;
            }

            return false;
        }

        internal void FixAutoconnectAddressRange()
        {
            // With an empty list the range stays at min 1000 and max 0. Devices at 5 and 12 give 5
            // to 12.
            int current_MinModbusAddress = 1000;
            int current_MaxModbusAddress = 0;

            //Arrange min and max address
            foreach (ConnectedDevice dev in ConnectedDevices)
            {
                current_MinModbusAddress = Math.Min(current_MinModbusAddress, dev.Address);
                current_MaxModbusAddress = Math.Max(current_MaxModbusAddress, dev.Address);
            }

            //Update connection data
            ModbusConnection.ConnectionBase connectionData = Modbus.GetInstance().ConnectionData;
            if (connectionData != null)
            {
                connectionData.MinModbusAddress = current_MinModbusAddress;
                connectionData.MaxModbusAddress = current_MaxModbusAddress;
            }
        }        

        /// <summary>
        /// Update device address
        /// </summary>
        /// <param name="deviceAddress">Current address</param>
        /// <param name="newAddress">New address</param>
        /// <returns></returns>
        internal bool UpdateDeviceAddress(uint deviceAddress, int newAddress)
        {
            // Delegates without forcing, so the change is refused when the new address is taken.
            return UpdateDeviceAddress(deviceAddress, newAddress, false);
        }

        /// <summary>
        /// Update device address
        /// </summary>
        /// <param name="deviceAddress">Current address</param>
        /// <param name="newAddress">New address</param>
        /// <param name="forceUpdate">Force the update even if the new address is already in use</param>
        /// <returns></returns>
        internal bool UpdateDeviceAddress(uint deviceAddress, int newAddress, bool forceUpdate)
        {
            //Search both addresses
            IEnumerable<ConnectedDevice> deviceToChange = ConnectedDevices.Where(p => p.Address == (int)deviceAddress).ToList();
            // The list of devices to change is taken first. If newAddress equals the current
            // address and a device sits there, it counts as taken and the call fails unless
            // forced.
            if (forceUpdate || !ConnectedDevices.Where(p => p.Address == newAddress).Any())
            {
                foreach (ConnectedDevice device in deviceToChange)
                {
                    device.Address = newAddress;
                }

                // True when at least one device was renamed. Forcing returns true even when no
                // device had the old address.
                return forceUpdate || deviceToChange.Any();
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region Connection Status

        private Thread NotifyConnectionStatus_Thread { get; set; }

        /// <summary>
        /// Legge lo stato e, se viene passato un payload, lo memorizza e avvia il thread
        /// che notifica periodicamente il front-end
        /// </summary>
        /// <returns></returns>
        public ConnectionStatus GetStatus(ref Object payload)
        {
            // Only a non-null payload is stored; it replaces any earlier one. A new notify thread
            // is started only when none is alive.
            if ((payload as dynamic) != null)
            {
                // set the container only if there are subscribers
                PayloadConnectionStatus = payload;

                if ((NotifyConnectionStatus_Thread == null) || (!NotifyConnectionStatus_Thread.IsAlive))
                {
                    try
                    {
                        if (NotifyConnectionStatus_Thread != null)
                        {
                            NotifyConnectionStatus_Thread.Abort();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    NotifyConnectionStatus_Thread = new Thread(ConnectionStatusThread);
                    NotifyConnectionStatus_Thread.Start();
                }
            }

            return GetStatus();
        }
        /// <summary>
        /// stato della connessione per il back-end
        /// </summary>
        /// <returns></returns>
        public ConnectionStatus GetStatus()
        {
            // This snapshot never asks the front end to check; only the thread's messages set
            // IsToCheck.
            return new ConnectionStatus()
            {
                Status = connectionStatus,
                Message = String.Empty,
                IsToCheck = false
            };

        }

        /// <summary>
        /// Invia periodicamente al front-end una richiesta di verifica
        /// della connessione finché è presente un payload
        /// </summary>
        private void ConnectionStatusThread()
        {
            // Loops while a payload is stored. Each pass sends status Unknow with IsToCheck true
            // to ask the front end to recheck, then sleeps CHECK_CONNECTION_DEVICE_EVERY.
            while (PayloadConnectionStatus != null)
            {
                if ((PayloadConnectionStatus != null))
                {
                    QueryCallback queryCallback = new QueryCallback();
                    queryCallback.Success = Newtonsoft.Json.JsonConvert.SerializeObject(new ConnectionStatus()
                    {
                        Status = ConnectionStatusEnum.Unknow,
                        Message = String.Empty,
                        IsToCheck = true
                    });
                    (PayloadConnectionStatus as dynamic).notify(queryCallback);

                }

                //Wait    
                try
                {
                    Thread.Sleep(Constants.CHECK_CONNECTION_DEVICE_EVERY);
                }
                catch (Exception) { }
            }
        }

        public void CheckIsConnected()
        {
            // Does nothing until Modbus has connection data.
            if (ModInstance.ConnectionData != null)
            {
                ModInstance.ConnectionData.IsConnected();
            }
        }

        /// <summary>
        /// notifico il front-end dello stato della connessione
        /// tramite il payload memorizzato
        /// </summary>
        private void NotifyConnectionStatusGUI()
        {
            // Called by the status setter only when a change is applied, so front ends see
            // accepted changes only.
            if ((PayloadConnectionStatus != null))
            {
                QueryCallback queryCallback = new QueryCallback();
                queryCallback.Success = Newtonsoft.Json.JsonConvert.SerializeObject(GetStatus());
                (PayloadConnectionStatus as dynamic).notify(queryCallback);

            }
        }

        /// <summary>
        /// Stops thread that checks automatically connection status
        /// </summary>
        public void StopCheckConnectionStatusThread()
        {
            // The stored payload is kept, so a later GetStatus call with a payload starts a new
            // thread.
            try
            {
                if (NotifyConnectionStatus_Thread != null)
                {
                    NotifyConnectionStatus_Thread.Abort();
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Property

        public Modbus ModInstance
        {
            // Hands back the Modbus singleton on every read rather than keeping a copy.
            get { return Modbus.GetInstance(); }
        }

        #endregion
    }
}
