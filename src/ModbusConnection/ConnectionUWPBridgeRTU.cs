/*
 * Reaches a serial meter behind the bridge. CreateConnection starts the bridge through the web API
 * if needed, then opens an SSH tunnel to the bridge's own gateway port reported by Start. It then
 * connects a TcpClient to the local forwarded port and builds an NModbus master on it. IsConnected
 * checks health by reading one holding register from a fixed unit address through the shared
 * Modbus manager. DestroyConnection releases the master, socket and tunnel but leaves the bridge
 * started.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using NModbus;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.UwpBridge;


namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public class ConnectionUWPBridgeRTU : ConnectionUWPBridgeBase
    {
        public string ConnectionPort { get; private set; }
        public int Baud { get; internal set; }
        public string Parity { get; set; }
        public int DataLenght { get; internal set; }
        public int StopBits { get; internal set; }
        /// <summary>
        /// Passed as the Modbus unit id, cast to a byte, in IsConnected.
        /// </summary>
        public readonly int RTU_ADDRESS_METER_COMMUNICATION = 249;

        /// <summary>
        /// Stores the bridge settings only. Nothing is started here, so the setters resolve the
        /// address but never call Stop.
        /// </summary>
        public ConnectionUWPBridgeRTU(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword)
        {
            UwpIpAddress = uwpIpAddress;
            UwpTunnelPort = uwpConnectionPort;
            UwpPassword = uwpPassword;
        }

        /// <summary>
        /// Connects immediately only when isToCreateConnection is set. The CreateConnectionState is
        /// discarded, so callers must check IsConnectionAvailable afterwards.
        /// </summary>
        public ConnectionUWPBridgeRTU(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword, string connectionPort, int port, int baud, string parity, int dataLenght, int stopBits, int minModbusAddress, int maxModbusAddress, int timeout, bool isToCreateConnection)
        {
            UwpIpAddress = uwpIpAddress;
            UwpTunnelPort = uwpConnectionPort;
            UwpPassword = uwpPassword;
            ConnectionPort = connectionPort;
            Port = port;
            Baud = baud;
            Parity = parity;
            DataLenght = dataLenght;
            StopBits = stopBits;
            MinModbusAddress = minModbusAddress;
            MaxModbusAddress = maxModbusAddress;
            Timeout = timeout;

            if (isToCreateConnection)
            {
                CreateConnection();
            }

        }
        public TcpClient ClientTcp { get; private set; }
        public ModbusFactory Factory { get; private set; }
        public IModbusMaster ModbusMaster { get; private set; }

        internal override IModbusMaster GetModbusMaster()
        {
            return this.ModbusMaster;
        }
        /// <summary>
        /// Each call adds 200 ms to both socket timeouts, and the increases build up: with a
        /// Timeout of 1000, two calls give 1400 until RestoreTempTimeout resets both to Timeout.
        /// Both methods do nothing unless the tunnel and the socket are connected.
        /// </summary>
        internal override void IncreaseTempTimeout()
        {
            if (IsTunnelConnected && ClientTcp != null && ClientTcp.Connected)
            {
                ClientTcp.SendTimeout += 200;
                ClientTcp.ReceiveTimeout += 200;
            }
        }

        internal override void RestoreTempTimeout()
        {
            if (IsTunnelConnected && ClientTcp != null && ClientTcp.Connected)
            {
                ClientTcp.SendTimeout = ClientTcp.ReceiveTimeout = Timeout;
            }
        }

        private bool IsSettingRtuParameters { get; set; }

        internal override CreateConnectionState CreateConnection()
        {
            CreateConnectionState result = CreateConnectionState.OK;

            //Start tunnel and forwarding
            if (!IsBridgeAlreadyStartedWebAPI)
            {
                if (!string.IsNullOrEmpty(UwpIpAddress) && IsBridgeAlreadyStartedWebAPI)
                    Stop();

                WebAPIStartResponse startResult = Start(UwpIpAddress, UwpPassword);
                if (startResult == null) {
                    result = CreateConnectionState.Error;
                    startResult = new WebAPIStartResponse() { status = UwpBridge.Enumerators.START_STATUS.ERR_UNKNOWN };
                }
                // No answer is replaced by ERR_UNKNOWN, so it ends as Unavailable, overriding the
                // Error set just above. ERR_INVALID_PWD maps to Unauthorized, ERR_BRIDGE_BUSY to
                // BridgeBusy, and every other status to Unavailable.
                if (startResult.status != UwpBridge.Enumerators.START_STATUS.OK)
                {
                    if (startResult.status == UwpBridge.Enumerators.START_STATUS.ERR_INVALID_PWD)
                        result = CreateConnectionState.Unauthorized;
                    else if (startResult.status == UwpBridge.Enumerators.START_STATUS.ERR_BRIDGE_BUSY)
                        result = CreateConnectionState.BridgeBusy;
                    else
                        result = CreateConnectionState.Unavailable;
                    return result;
                }
            }

            // The tunnel's remote end is the bridge's loopback at the gateway port, so the address
            // argument is not used for RTU.
            CreateTunnelConnection(UwpIpAddress, (uint)RtuPort, true);
            if(!IsTunnelConnected) {
                result = CreateConnectionState.BridgeTunnelError;
                return result;
            }

            // The previous master and socket are released before being replaced, so repeated calls
            // do not leave the old connection open.
            ModbusMaster?.Dispose();
            ClientTcp?.Close();
            ClientTcp = new TcpClient();
            // The connect waits up to one second; on a timeout the socket is closed and Error is
            // returned.
            if (ClientTcp.BeginConnect(Constants.LocalhostIpAddress, (int)Constants.UwpBridgeJalrerenPort, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
            {

                ClientTcp.SendTimeout = ClientTcp.ReceiveTimeout = Timeout;
                var factory = new ModbusFactory();
                try
                {
                    ModbusMaster = factory.CreateMaster(ClientTcp);
                    // Only Connecting is set here; IsConnected later turns the status into
                    // Connected or Error.
                    Manager.Connection.GetInstance().ConnectionStatus = ConnectionStatusEnum.Connecting;

                }
                catch (Exception e)
                {
                    ClientTcp.Close();
                    Console.WriteLine("Errore comunication: " + e.ToString());
                    result = CreateConnectionState.Error;
                }

            }
            else
            {
                ClientTcp.Close();
                result = CreateConnectionState.Error;
            }

            return result;
        }

        /// <summary>
        /// The bridge's web API session is not stopped, so IsBridgeAlreadyStartedWebAPI stays true
        /// and the next CreateConnection skips Start.
        /// </summary>
        internal override void DestroyConnection()
        {
            base.DestroyConnection();

            if (ModbusMaster != null)
                ModbusMaster.Dispose();    

            if(ClientTcp != null)
                ClientTcp.Close();

            DestroyTunnelConnection();
        }

        /// <summary>
        /// While a firmware update locks status requests, the status is forced to Connected without
        /// touching the socket. Otherwise a live, pingable socket with a master is probed by
        /// reading register 0x0B: a successful read sets Connected, a failed one Error. A dead
        /// socket sets Disconnected. With no socket or no master, the status is left unchanged.
        /// </summary>
        internal override void IsConnected()
        {
            if(!FirmwareUpdate.GetInstance().LockConnectionStatusRequest)
            {
                if (ClientTcp != null)
                {
                    if (ClientTcp.Connected && Utils.PingClient(ClientTcp))
                    {
                        if (ModbusMaster != null)
                        {
                            // Try read from meter if is it well connected or not
                            var ret = Manager.Modbus.GetInstance().ReadHoldingRegisters((byte)RTU_ADDRESS_METER_COMMUNICATION, 0x0B, 1, Constants.Endianness.ENDIANNESS_DONTCARE);
                            ConnectionInstance.ConnectionStatus = ret.Key ? ConnectionStatusEnum.Connected : ConnectionStatusEnum.Error;
                            return;
                        }
                    }
                    else
                    {
                        ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Disconnected;
                        return;
                    }
                }
            }
            else
            {
                ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connected;
            }
        }

        /// <summary>
        /// The match is case-sensitive: "E" gives Even, "O" gives Odd, and anything else, including
        /// null or lowercase, gives None.
        /// </summary>
        private System.IO.Ports.Parity GetParity()
        {
            if (Parity == "E")
            {
                return System.IO.Ports.Parity.Even;
            }

            if (Parity == "O")
            {
                return System.IO.Ports.Parity.Odd;
            }
            return System.IO.Ports.Parity.None;
        }

        public override string GetConnectionPort()
        {
            return ConnectionPort;
        }

        internal override bool IsConnectionAvailable()
        {
            try
            {
                // Any exception while reading the socket state counts as unavailable.
                return (IsTunnelConnected || IsSettingRtuParameters) && (ClientTcp != null && ClientTcp.Client != null && ClientTcp.Connected) && ModbusMaster != null;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// For this class the port argument is stored as Baud, and Port keeps its earlier value.
        /// The bridge is started again only if its address or port changed.
        /// </summary>
        internal override CreateConnectionState SwitchToNewDevice(string targetConnection, int port, int minAddress, int maxAddress, string parity, int stopBits, int timeout)
        {
            ConnectionPort = targetConnection;
            Baud = port;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
            Parity = parity;
            StopBits = stopBits;
            Timeout = timeout;

            return CreateConnection();
        }
        /// <summary>
        /// The setters run first, so a new bridge address or port stops the running bridge and
        /// clears the started flag, and CreateConnection then calls Start. A changed password alone
        /// keeps the running session.
        /// </summary>
        internal override CreateConnectionState SwitchToNewDevice(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword, string targetConnection, int port, int minAddress, int maxAddress, string parity, int stopBits, int timeout)
        {
            UwpIpAddress = uwpIpAddress;
            UwpTunnelPort = uwpConnectionPort;
            UwpPassword = uwpPassword;

            return this.SwitchToNewDevice(targetConnection, port, minAddress, maxAddress, parity, stopBits, timeout);
        }


        internal override void RefreshTunnelConnectionTimeout()
        {
        }
    }
}
