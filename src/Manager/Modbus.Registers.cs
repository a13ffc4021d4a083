using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NModbus;
using JALREREN.Electron.Wrapper.CustomModbusFunctions;
using JALREREN.Electron.Wrapper.JsonClassSupport;
using JALREREN.Electron.Wrapper.ModbusConnection;

namespace JALREREN.Electron.Wrapper.Manager
{
    public partial class Modbus
    {
        private static Modbus instance;

        public static Modbus GetInstance()
        {
            return instance ?? (instance = new Modbus());
        }

        private Modbus() { }

        internal ConnectionBase ConnectionData { get; set; }

        public bool AbortModbusConnect { get; set; }
        public bool DoneModbusConnect { get; set; }
        public bool AbortModbusConnect_UwpBridge { get; set; }
        public bool IsInModbusManualRequest { get; set; }
        public bool IsInAutoConnection { get; set; }
        public int FoundDevice { get; set; }
        public int AutoDiscoveryPhase { get; set; }
        public double AutoDiscoveryPercentage { get; set; }

        #region Connection

        /// <summary>
        /// Makes ConnectionData a TCP link for an IP address, else a serial link on that port, and
        /// tells whether it can be used.
        /// </summary>
        internal bool CreateConnection(string portOrIp, int ipPort, int baud, string parity, int dataLength, int stopBits, int minAddress, int maxAddress, int timeout, ref int foundDevices)
        {
            ConnectionData?.DestroyConnection();
            if (Utils.GetIfIpAddress(portOrIp))
            {
                ConnectionData = new ConnectionTCP(portOrIp, ipPort, minAddress, maxAddress, timeout);
            }
            else
            {
                ConnectionData = new ConnectionRTU(portOrIp, ipPort, baud, parity, dataLength, stopBits, minAddress, maxAddress, timeout);
            }
            return ConnectionData.IsConnectionAvailable();
        }

        private void SaveAndCreateCurrentConnectionData(string portOrIp, int ipPort, int baud, string parity, int dataLength, int stopBits, int minAddress, int maxAddress, int timeout)
        {
            if (CheckCurrentConnectionDataIsEquals(portOrIp, ipPort, baud, parity, dataLength, stopBits, minAddress, maxAddress, timeout))
            {
                ConnectionData.CreateConnection();
            }
            else
            {
                int foundDevices = 0;
                CreateConnection(portOrIp, ipPort, baud, parity, dataLength, stopBits, minAddress, maxAddress, timeout, ref foundDevices);
            }
        }

        /// <summary>
        /// Tears the link down and forgets the devices found on it.
        /// </summary>
        internal void DestroyConnection()
        {
            ConnectionData?.DestroyConnection();
            ConDevice.ConnectedDevices.Clear();
        }

        internal void CloseCurrentConnection()
        {
            ConnectionData?.DestroyConnection();
        }

        internal void CloseCurrentConnectionData()
        {
            ConnectionData?.DestroyConnection();
            ConnectionData = null;
        }

        #endregion

        #region Resource lock

        private readonly SemaphoreSlim resourceLock = new SemaphoreSlim(1, 1);
        private readonly object resourceHolderLock = new object();
        private string resourceHolder;

        internal void LockResource(string name)
        {
            resourceLock.Wait();
            lock (resourceHolderLock)
            {
                resourceHolder = name;
            }
        }

        internal void UnLockResource(string name)
        {
            lock (resourceHolderLock)
            {
                if (resourceHolder == name)
                {
                    resourceHolder = null;
                    resourceLock.Release();
                }
            }
        }

        /// <summary>
        /// Waits until nobody holds the device line.
        /// </summary>
        internal void WaitForResource()
        {
            resourceLock.Wait();
            resourceLock.Release();
        }

        #endregion

        #region Register access

        private readonly object masterLock = new object();

        private bool TryOnMaster(Action<IModbusMaster> action)
        {
            lock (masterLock)
            {
                IModbusMaster master = ConnectionData?.GetModbusMaster();
                if (master == null)
                {
                    return false;
                }
                try
                {
                    action(master);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The words as the device sends them; callers apply the endianness.
        /// </summary>
        internal KeyValuePair<bool, ushort[]> ReadHoldingRegisters(int slaveAddress, int startAddress, int numberOfPoints, Constants.Endianness endianness)
        {
            ushort[] registers = new ushort[0];
            bool ok = TryOnMaster(master => registers = master.ReadHoldingRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)numberOfPoints));
            return new KeyValuePair<bool, ushort[]>(ok, ok ? registers : new ushort[0]);
        }

        internal bool WriteSingleRegister(int slaveAddress, int registerAddress, int value, Constants.Endianness endianness)
        {
            return TryOnMaster(master => master.WriteSingleRegister((byte)slaveAddress, (ushort)registerAddress, (ushort)value));
        }

        /// <summary>
        /// The words are written as given: PrepareDataToWrite has already ordered them.
        /// </summary>
        internal bool WriteMultipleRegisters(int slaveAddress, int startAddress, ushort[] data, Constants.Endianness endianness)
        {
            return TryOnMaster(master => master.WriteMultipleRegisters((byte)slaveAddress, (ushort)startAddress, data));
        }

        /// <summary>
        /// One function 0x14 request for recordsNumber records of length registers from record on;
        /// the reply's records as Fx14Response.Data holds them, empty on failure.
        /// </summary>
        internal byte[] ReadMultipleFileRecord(int slaveAddress, int file, int record, int length, int recordsNumber, Constants.Endianness endianness)
        {
            List<byte> pdu = new List<byte> { 0x14, (byte)(7 * recordsNumber) };
            for (int i = 0; i < recordsNumber; i++)
            {
                int recordNumber = record + i;
                pdu.AddRange(new byte[] { 6, (byte)(file >> 8), (byte)file, (byte)(recordNumber >> 8), (byte)recordNumber, (byte)(length >> 8), (byte)length });
            }
            Fx14Request request = new Fx14Request { FunctionCode = 0x14, SlaveAddress = (byte)slaveAddress };
            request.Initialize(pdu.ToArray());
            byte[] data = new byte[0];
            TryOnMaster(master => data = master.ExecuteCustomMessage<Fx14Response>(request).Data);
            return data;
        }

        #endregion

        #region Devices

        /// <summary>
        /// Reads the identification code at the address; on an answer reads the firmware version
        /// and revision that the device template names (-1 without one), lists the device in
        /// Connection and raises foundDevices.
        /// </summary>
        internal bool FoundModbusDevice(int address, int register, int count, Constants.Endianness endianness, ref int foundDevices, bool isProbe, string ipAddress, bool appendAlways)
        {
            KeyValuePair<bool, ushort[]> identification = ReadHoldingRegisters(address, register, count, endianness);
            if (!identification.Key || identification.Value.Length == 0)
            {
                return false;
            }
            int deviceCode = identification.Value[0];
            int firmwareVersion = -1;
            int firmwareRevision = -1;
            if (JsonDevice.GetInstance().DicAvailableDevices.TryGetValue(deviceCode, out Device template) && template.firmware != null)
            {
                if (template.firmware.version != null)
                {
                    KeyValuePair<bool, ushort[]> version = ReadHoldingRegisters(address, Convert.ToInt32(template.firmware.version, 16), 1, endianness);
                    firmwareVersion = version.Key ? version.Value[0] : -1;
                }
                if (template.firmware.revision != null)
                {
                    KeyValuePair<bool, ushort[]> revision = ReadHoldingRegisters(address, Convert.ToInt32(template.firmware.revision, 16), 1, endianness);
                    firmwareRevision = revision.Key ? revision.Value[0] : -1;
                }
            }
            ConnectedDevice device = new ConnectedDevice(address, ipAddress, deviceCode, firmwareVersion, firmwareRevision);
            if (appendAlways || !ConDevice.ConnectedDevices.Contains(device))
            {
                ConDevice.ConnectedDevices.Add(device);
                foundDevices++;
            }
            return true;
        }

        /// <summary>
        /// The ranges (first and last register) that the values cover, in address order, each made
        /// of whole values and at most maxLength registers long. With breakOnGap, a register that no
        /// value covers ends a range.
        /// </summary>
        private List<KeyValuePair<int, int>> BuildRegistersMap(Dictionary<string, ModbusRegister> values, uint maxLength, bool breakOnGap)
        {
            List<KeyValuePair<int, int>> ranges = new List<KeyValuePair<int, int>>();
            int first = 0;
            int last = -1;
            foreach (ModbusRegister value in values.Values.OrderBy(v => Convert.ToInt32(v.address, 16)))
            {
                int start = Convert.ToInt32(value.address, 16);
                int end = start + (value.length != null ? Convert.ToInt32(value.length) : 1) - 1;
                if (last < first)
                {
                    first = start;
                    last = end;
                }
                else if ((breakOnGap && start > last + 1) || Math.Max(end, last) - first + 1 > maxLength)
                {
                    ranges.Add(new KeyValuePair<int, int>(first, last));
                    first = start;
                    last = end;
                }
                else
                {
                    last = Math.Max(end, last);
                }
            }
            if (last >= first)
            {
                ranges.Add(new KeyValuePair<int, int>(first, last));
            }
            return ranges;
        }

        /// <summary>
        /// Writes one value. When it is the device's address, the device answers at the new
        /// address from then on: Connection, slaveId and the saved device row follow it.
        /// </summary>
        private bool UpdatePropsValue(ref uint slaveId, ModbusRegister value, Constants.Endianness endianness, int? instanceId)
        {
            List<ushort> words = PrepareDataToWrite(value.format, value.length, value.value, endianness);
            int address = Convert.ToInt32(value.address, 16);
            bool written = words.Count == 1
                ? WriteSingleRegister((int)slaveId, address, words[0], endianness)
                : words.Count > 1 && WriteMultipleRegisters((int)slaveId, address, words.ToArray(), endianness);
            if (written && value.updateProps == "address")
            {
                int newAddress = (int)Utils.GetAddressByStringInt64(value.value);
                ConDevice.UpdateDeviceAddress(slaveId, newAddress);
                slaveId = (uint)newAddress;
                if (ConnectionData is ConnectionRTU rtu)
                {
                    rtu.CurrentAddress = newAddress;
                }
                JALREREN.Electron.Wrapper.Database.Device row = new JALREREN.Electron.Wrapper.Database.Device { ID = instanceId.GetValueOrDefault() };
                if (instanceId.HasValue && row.GetOnlyDeviceData())
                {
                    row.Address = newAddress;
                    JALREREN.Electron.Wrapper.Database.Device.UpdateDeviceConnectionParameters(row);
                }
            }
            return written;
        }

        #endregion
    }
}
