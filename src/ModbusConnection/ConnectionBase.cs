using NModbus;

namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    /// <summary>
    /// One link to the devices: a TCP socket, a serial port or a UWP bridge tunnel.
    /// </summary>
    public abstract class ConnectionBase
    {
        public int Port { get; set; }
        public int Timeout { get; set; }
        public int MinModbusAddress { get; set; }
        public int MaxModbusAddress { get; set; }

        protected Manager.Connection ConnectionInstance => Manager.Connection.GetInstance();

        internal abstract IModbusMaster GetModbusMaster();
        internal abstract void IncreaseTempTimeout();
        internal abstract void RestoreTempTimeout();
        internal abstract CreateConnectionState CreateConnection();

        internal virtual void DestroyConnection()
        {
            ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Disconnected;
        }

        internal abstract void IsConnected();
        public abstract string GetConnectionPort();
        internal abstract bool IsConnectionAvailable();
    }
}
