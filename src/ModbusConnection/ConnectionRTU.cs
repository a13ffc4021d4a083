using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using NModbus;
using NModbus.Serial;
using JALREREN.Electron.Wrapper.Manager;

namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public class ConnectionRTU : ConnectionBase
    {
        public SerialPort SerialPort { get; private set; }
        public IModbusMaster ModbusMaster { get; private set; }

        public string ConnectionPort { get; set; }
        public int Baud { get; set; }
        /// <summary>"N", "E" or "O".</summary>
        public string Parity { get; set; }
        public int DataLenght { get; set; }
        public int StopBits { get; set; }
        /// <summary>The device that IsConnected asks.</summary>
        public int CurrentAddress { get; set; }

        public ConnectionRTU(string connectionPort, int port, int baud, string parity, int dataLenght, int stopBits, int minAddress, int maxAddress, int timeout)
        {
            ConnectionPort = connectionPort;
            Port = port;
            Baud = baud;
            Parity = parity;
            DataLenght = dataLenght;
            StopBits = stopBits;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
            CurrentAddress = minAddress;
            Timeout = timeout;
            CreateConnection();
        }

        internal override IModbusMaster GetModbusMaster()
        {
            return ModbusMaster;
        }

        internal override void IncreaseTempTimeout()
        {
            if (SerialPort != null && SerialPort.IsOpen)
            {
                SerialPort.ReadTimeout += 200;
            }
        }

        internal override void RestoreTempTimeout()
        {
            if (SerialPort != null && SerialPort.IsOpen)
            {
                SerialPort.ReadTimeout = SerialTimeout;
            }
        }

        private int SerialTimeout => Timeout > 0 ? Timeout : SerialPort.InfiniteTimeout;

        internal override CreateConnectionState CreateConnection()
        {
            System.IO.Ports.Parity parity = Parity == "E" ? System.IO.Ports.Parity.Even : Parity == "O" ? System.IO.Ports.Parity.Odd : System.IO.Ports.Parity.None;
            SerialPort = new SerialPort(ConnectionPort, Baud, parity, DataLenght, StopBits == 2 ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One)
            {
                DtrEnable = false,
                ReadTimeout = SerialTimeout,
                WriteTimeout = SerialTimeout
            };
            try
            {
                SerialPort.Open();
                ModbusMaster = new ModbusFactory().CreateRtuMaster(new SerialPortAdapter(SerialPort));
            }
            catch (Exception e)
            {
                Console.WriteLine("Errore comunication: " + e.Message);
                ModbusMaster = null;
                return CreateConnectionState.Error;
            }
            ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connecting;
            return CreateConnectionState.OK;
        }

        internal override void DestroyConnection()
        {
            base.DestroyConnection();
            ModbusMaster?.Dispose();
            ModbusMaster = null;
            SerialPort?.Close();
        }

        internal override void IsConnected()
        {
            if (FirmwareUpdate.GetInstance().LockConnectionStatusRequest)
            {
                ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connected;
                return;
            }
            // Asks a unit that the scan found when CurrentAddress is not one of them.
            List<Manager.ConnectedDevice> found = ConnectionInstance.ConnectedDevices;
            int address = found.Count == 0 || found.Any(d => d.Address == CurrentAddress) ? CurrentAddress : found[0].Address;
            bool answers = SerialPort != null && SerialPort.IsOpen && Manager.Modbus.GetInstance().ReadHoldingRegisters(address, 0x0B, 1, Constants.Endianness.ENDIANNESS_DONTCARE).Key;
            ConnectionInstance.ConnectionStatus = answers ? ConnectionStatusEnum.Connected : ConnectionStatusEnum.Disconnected;
        }

        public override string GetConnectionPort()
        {
            return ConnectionPort;
        }

        internal override bool IsConnectionAvailable()
        {
            return SerialPort != null && SerialPort.IsOpen && ModbusMaster != null;
        }
    }
}
