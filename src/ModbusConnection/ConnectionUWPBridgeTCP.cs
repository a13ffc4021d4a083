/*
 * Reaches a Modbus TCP meter through the bridge. CreateConnection starts the bridge through the
 * web API if needed and opens an SSH tunnel forwarding a local port to the meter's IP and Port. It
 * then connects a TcpClient to that local port and builds an NModbus master on it. IsConnected
 * checks health by reading one holding register from unit 1. DestroyConnection releases the
 * master, socket and tunnel but leaves the bridge started.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using NModbus;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.UwpBridge;


namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public class ConnectionUWPBridgeTCP : ConnectionUWPBridgeBase
    {
        public string IpAddress { get; private set; }
        /// <summary>
        /// Stores the bridge settings only, without connecting. The setters resolve the address but
        /// cannot call Stop, because nothing is started yet.
        /// </summary>
        public ConnectionUWPBridgeTCP(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword)
        {
            UwpIpAddress = uwpIpAddress;
            UwpTunnelPort = uwpConnectionPort;
            UwpPassword = uwpPassword;
        }

        /// <summary>
        /// Connects immediately only when isToCreateConnection is set, and the returned state is
        /// discarded.
        /// </summary>
        public ConnectionUWPBridgeTCP(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword, string ipAddress, int port, int minAddress, int maxAddress, int timeout, bool isToCreateConnection)
        {
            UwpIpAddress = uwpIpAddress;
            UwpTunnelPort = uwpConnectionPort;
            UwpPassword = uwpPassword;
            IpAddress = ipAddress;
            Port = port;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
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
        /// Each call widens both timeouts by 200 ms, and the increases build up until
        /// RestoreTempTimeout sets both back to Timeout.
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
        /// <summary>
        /// Follows the same sequence as the RTU class: start the bridge when it is not started,
        /// open the tunnel, then connect locally and build the master.
        /// </summary>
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
                // ERR_INVALID_PWD maps to Unauthorized and ERR_BRIDGE_BUSY to BridgeBusy.
                // Everything else, including the ERR_UNKNOWN substituted for no answer, maps to
                // Unavailable.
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

            // The tunnel's remote end is the meter itself at IpAddress:Port, reached from the
            // bridge's side.
            CreateTunnelConnection(IpAddress, (uint)Port, false);
            if (!IsTunnelConnected) {
                result = CreateConnectionState.BridgeTunnelError;
                return result;
            }

            ModbusMaster?.Dispose();
            ClientTcp?.Close();
            ClientTcp = new TcpClient();
            // The connect waits up to one second before Error is returned and the socket closed.
            if (ClientTcp.BeginConnect(Constants.LocalhostIpAddress, (int)Constants.UwpBridgeJalrerenPort, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
            {

                ClientTcp.SendTimeout = ClientTcp.ReceiveTimeout = Timeout;
                var factory = new ModbusFactory();
                try
                {
                    ModbusMaster = factory.CreateMaster(ClientTcp);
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
        /// The bridge session stays started, so a later CreateConnection reuses it without calling
        /// Start.
        /// </summary>
        internal override void DestroyConnection()
        {
            base.DestroyConnection();

            if (ModbusMaster != null)
                ModbusMaster.Dispose();

            if (ClientTcp != null)
                ClientTcp.Close();

            DestroyTunnelConnection();
        }

        /// <summary>
        /// Unlike the RTU class, the firmware lock is checked inside the null check, so with no
        /// socket the status is left unchanged even while locked. A live, pingable socket with a
        /// master is probed by reading register 0x0B from unit 1: a successful read sets Connected,
        /// a failed one Error.
        /// </summary>
        internal override void IsConnected()
        {
            if (ClientTcp != null)
            {
                if(!FirmwareUpdate.GetInstance().LockConnectionStatusRequest) {
                    if (ClientTcp.Connected && Utils.PingClient(ClientTcp))
                    {
                        if (ModbusMaster != null)
                        {
                            // Try read from meter if is it well connected or not
                            var ret = Manager.Modbus.GetInstance().ReadHoldingRegisters((byte)1, 0x0B, 1, Constants.Endianness.ENDIANNESS_DONTCARE);
                            ConnectionInstance.ConnectionStatus = ret.Key ? ConnectionStatusEnum.Connected : ConnectionStatusEnum.Error;
                        }
                    }
                    else
                    {
                        ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Disconnected;
                    }
                }
                else {
                    ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connected;
                }
            }
        }

        public override string GetConnectionPort()
        {
            return IpAddress;
        }

        internal override bool IsConnectionAvailable()
        {
            try
            {
                // The connection counts as available only when the tunnel, the socket and the
                // master are all present; any exception counts as unavailable.
                return IsTunnelConnected && (ClientTcp != null && ClientTcp.Client != null && ClientTcp.Connected) && ModbusMaster != null;
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Stores the new meter IP, port, address range and timeout, then reconnects through
        /// CreateConnection.
        /// </summary>
        internal override CreateConnectionState SwitchToNewDevice(string targetConnection, int port, int minAddress, int maxAddress, string parity, int stopBits, int timeout)
        {
            IpAddress = targetConnection;
            Port = port;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
            Timeout = timeout;

            return CreateConnection();
        }
        /// <summary>
        /// A changed bridge address or port stops the running bridge and clears its flag through
        /// the setters, so the reconnect calls Start again.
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
