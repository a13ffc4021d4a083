/*
 * Opens a Modbus TCP master over a TcpClient and reports the link state through
 * ConnectionInstance.ConnectionStatus. The constructor and SwitchToNewDevice store the address,
 * port, Modbus address range and timeout in inherited members, then call CreateConnection.
 * CreateConnection releases any earlier client and master, connects, applies Timeout to sending
 * and receiving, and builds the master with two retries. IsConnected later sets the status from
 * the socket and a ping, unless a firmware update lock forces Connected. IncreaseTempTimeout and
 * RestoreTempTimeout widen and reset the socket timeouts, and DestroyConnection releases both
 * objects.
 */
using System;
using System.Net.Sockets;
using NModbus;
using JALREREN.Electron.Wrapper.Manager;

namespace JALREREN.Electron.Wrapper.ModbusConnection
{

    public class ConnectionTCP : ConnectionBase
    {

        public TcpClient ClientTcp { get; private set; }
        public ModbusFactory Factory { get; private set; }
        /// <summary>
        /// Null until CreateConnection succeeds, and set back to null at the start of each new
        /// attempt; GetModbusMaster hands it out as it stands.
        /// </summary>
        public IModbusMaster ModbusMaster { get; private set; }

        public string IpAddress { get; set; }
        public string IpAddressMin { get; set; }
        public string IpAddressMax { get; set; }

        public ConnectionTCP(string ipAddress, int port, int minAddress, int maxAddress, int timeout)
        {
            IpAddress = ipAddress;
            Port = port;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
            Timeout = timeout;
            CreateConnection();
        }

        internal override IModbusMaster GetModbusMaster()
        {
            return ModbusMaster;
        }
        internal override void IncreaseTempTimeout()
        {
            // Only a connected client is adjusted; otherwise the call does nothing.
            if (ClientTcp != null && ClientTcp.Connected)
            {
                // Each call adds 200 ms on top of the current values, so repeated calls stack until
                // RestoreTempTimeout resets them to Timeout.
                ClientTcp.SendTimeout += 200;
                ClientTcp.ReceiveTimeout += 200;
            }
        }
        internal override void RestoreTempTimeout()
        {
            if (ClientTcp != null && ClientTcp.Connected)
            {
                // The chained assignment sets both timeouts back to Timeout, for example to 1000
                // ms after two increases had raised them to 1400 ms.
                ClientTcp.SendTimeout = ClientTcp.ReceiveTimeout = Timeout;
            }
        }
        internal override CreateConnectionState CreateConnection()
        {
            // The socket and master of an earlier attempt are released first.
            ModbusMaster?.Dispose();
            ModbusMaster = null;
            ClientTcp?.Close();
            ClientTcp = new TcpClient();
            
            // The connect attempt waits at most one second; on timeout the socket is closed, the
            // link reported Disconnected and Error returned.
            if (ClientTcp.BeginConnect(IpAddress, Port, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
            {
                ClientTcp.SendTimeout = ClientTcp.ReceiveTimeout = Timeout;
                ModbusFactory factory = new ModbusFactory();

                try
                {
                    ModbusMaster = factory.CreateMaster(ClientTcp);
                    // Retries = 2 lets NModbus repeat a failed transaction up to two more times
                    // before the error reaches the caller.
                    ModbusMaster.Transport.Retries = 2;
                }
                catch (Exception e)
                {
                    // A failed master creation closes the socket but leaves ConnectionStatus
                    // unchanged, unlike the timeout branch, which reports Disconnected.
                    ClientTcp.Close();
                    System.Console.WriteLine("Errore comunication: " + e.ToString());
                    return CreateConnectionState.Error;
                }
            }
            else
            {
                ClientTcp.Close();
                ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Disconnected;
                return CreateConnectionState.Error;
            }
            // Success reports Connecting rather than Connected; IsConnected promotes it to
            // Connected once the socket answers a ping.
            ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connecting;
            return CreateConnectionState.OK;
        }
        internal override void DestroyConnection()
        {
            base.DestroyConnection();
            ModbusMaster?.Dispose();

            if (ClientTcp != null)
            {
                ClientTcp.Close();
            }
        }

        internal override void IsConnected()
        {
            //se la connessione è in aggiornamento firmware ritorno connesso
            if (FirmwareUpdate.GetInstance().LockConnectionStatusRequest)
            {
                ConnectionInstance.ConnectionStatus = ConnectionStatusEnum.Connected;
                return;
            }

            if (ClientTcp != null)
            {
                // Connected needs a non-null Socket, the Connected flag and a successful
                // Utils.PingClient; if any of them fails the status becomes Disconnected, while a
                // null ClientTcp leaves the status as it was.
                ConnectionInstance.ConnectionStatus = ClientTcp.Client != null && ClientTcp.Connected && Utils.PingClient(ClientTcp) ? ConnectionStatusEnum.Connected : ConnectionStatusEnum.Disconnected;
            }
            
        }

        public override string GetConnectionPort()
        {
            // For this link type the IP address serves as the connection's port identifier.
            return IpAddress;
        }
        internal override bool IsConnectionAvailable()
        {
            try
            {
                // The catch turns any exception thrown while reading the client state into false.
                return ClientTcp != null && ClientTcp.Client != null && ClientTcp.Connected && ModbusMaster != null;
            }
            catch (Exception)
            {
                return false;

            }
        }

        /// <summary>
        /// Only overwrites settings and reconnects; CreateConnection releases the old client and master.
        /// </summary>
        internal CreateConnectionState SwitchToNewDevice(string ipAddress, int port, int minAddress, int maxAddress, int timeout)
        {
            IpAddress = ipAddress;
            Port = port;
            MinModbusAddress = minAddress;
            MaxModbusAddress = maxAddress;
            Timeout = timeout;
            return CreateConnection();
		}

	}}
