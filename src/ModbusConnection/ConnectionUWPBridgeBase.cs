/*
 * Runs a remote bridge through its HTTPS web API and an SSH tunnel. Start sends the password, a
 * newly generated Ed25519 public key and the tunnel port to the bridge. On an OK status it records
 * the gateway port and starts a background ping loop. Subclasses then call CreateTunnelConnection,
 * which logs in over SSH with the matching private key and forwards a local port to the target, so
 * Modbus traffic goes to localhost. Changing the bridge address or tunnel port through their
 * setters stops a started bridge and clears IsBridgeAlreadyStartedWebAPI, so the next connection
 * calls Start again.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using NModbus;
using Newtonsoft.Json;
using Renci.SshNet;
using JALREREN.Electron.Wrapper.Generators;
using JALREREN.Electron.Wrapper.Manager;
using JALREREN.Electron.Wrapper.UwpBridge;


namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public abstract class ConnectionUWPBridgeBase : ConnectionBase
    {
        private string _uwpIpAddress;
        private uint _uwpTunnelPort;
        /// <summary>
        /// The setter resolves the value through DNS and keeps only IPv4 addresses. It prefers an
        /// address whose text equals the input, so an IP literal stays exactly as typed; otherwise
        /// it takes the first resolved address.
        /// </summary>
        public string UwpIpAddress { 
            get {
                return _uwpIpAddress;
            } 
            protected set {
                //Resolve hostname and IP
                string newUwpIpAddress = string.Empty;
                try {
                    var results = Array.FindAll(Dns.GetHostEntry(value).AddressList, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    var filteredRes = results.Where(x => x.ToString().Trim() == (value ?? "").Trim()).ToList();
                    if (filteredRes.Count > 0) {
                        newUwpIpAddress = filteredRes.First().ToString();
                    } else {
                        // If DNS returns no IPv4 address, FirstOrDefault yields null and ToString
                        // throws, so the catch below stores the raw value instead.
                        newUwpIpAddress = results.FirstOrDefault().ToString();
                    }                
                } catch (Exception) {
                    // Any resolution failure, including a null value rejected by GetHostEntry,
                    // falls back to storing the text as given.
                    newUwpIpAddress = value;
                }
                //Check if is a bridge disconnection
                if(newUwpIpAddress != _uwpIpAddress) {
                    // Stop goes to the old address, because _uwpIpAddress is still unchanged here.
                    // That is why the field is assigned only after this block. With a bridge
                    // started at host A, setting host B stops A, clears the flag and then stores
                    // B.
                    if (IsBridgeAlreadyStartedWebAPI && !string.IsNullOrEmpty(_uwpIpAddress) && !string.IsNullOrEmpty(UwpPassword)) {
                        Stop();
                    }

                    IsBridgeAlreadyStartedWebAPI = false;
                }

                _uwpIpAddress = newUwpIpAddress;
            } 
        }
        /// <summary>
        /// Defaults to empty rather than null. An empty password also suppresses the automatic Stop
        /// in both setters.
        /// </summary>
        public string UwpPassword { get; protected set; } = string.Empty;
        public uint UwpTunnelPort {
            get {
                return _uwpTunnelPort;
            } 
            protected set {                
                //Check if is a bridge disconnection
                if (value != _uwpTunnelPort) {
                    if (IsBridgeAlreadyStartedWebAPI && !string.IsNullOrEmpty(_uwpIpAddress) && !string.IsNullOrEmpty(UwpPassword)) {
                        Stop();
                    }
                    IsBridgeAlreadyStartedWebAPI = false;
                }
                
                _uwpTunnelPort = value;
            }
        }
        /// <summary>
        /// The new values go through the setters so that a differing address or port stops a
        /// started bridge and clears IsBridgeAlreadyStartedWebAPI. The old values are then written
        /// back to the fields. The net effect is that the address and port are unchanged, but the
        /// bridge is stopped and must be started again. The address compared is the resolved form
        /// of newUwpIpAddress.
        /// </summary>
        public void AutoStopPreSwitch(string newUwpIpAddress, uint newUwpTunnelPort)
        {
            uint _uwpTunnelPortTemp = UwpTunnelPort;
            string _uwpIpAddressTemp = UwpIpAddress;

            UwpIpAddress = newUwpIpAddress;
            UwpTunnelPort = newUwpTunnelPort;
            
            // Writing the backing fields directly restores the previous values without running DNS
            // resolution or the change checks again.
            _uwpIpAddress = _uwpIpAddressTemp;
            _uwpTunnelPort = _uwpTunnelPortTemp;
        }

        private SshClient TunnelConnection { get; set; }
        /// <summary>
        /// Set only by CreateTunnelConnection, to its result, and by DestroyTunnelConnection, to
        /// false.
        /// </summary>
        public bool IsTunnelConnected { get; private set; }

        /// <summary>
        /// Holds the gatewayport from the last OK start response; the RTU subclass uses it as the
        /// tunnel's remote port.
        /// </summary>
        public int RtuPort { get; protected set; }

        /// <summary>
        /// Becomes true only after an OK start response. The address and port setters clear it when
        /// either value changes; Stop leaves it as it is.
        /// </summary>
        public bool IsBridgeAlreadyStartedWebAPI { get; internal set; }

        /// <summary>
        /// {0} is the bridge host, {1} the action (start, stop, ping or info) and {2} the query
        /// string, including its leading '?', or empty.
        /// </summary>
        private const string BASE_ENDPOINT =
            "https://{0}/engine/api/modbusbridge/{1}/read.php{2}";

        /// <summary>
        /// Kept so that DestroyTunnelConnection can stop and dispose the forward it created.
        /// </summary>
        private ForwardedPortLocal ForwardedPort { get; set; }

        //Start tunnel channel
        protected bool CreateTunnelConnection(string meterAddress, uint tunnelPort, bool isRtuConnection)
        {
            bool result = false;
            try {
                // The private key comes from the pair generated by the last Start, so Start must
                // run first. If no Start has run, AuthenticationKeys is null and the outer catch
                // returns false.
                var privateKeyFile = new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(AuthenticationKeys.PrivateKey)), string.Empty);

                // Any earlier tunnel is torn down first, so each instance holds at most one SSH
                // client and one forward.
                DestroyTunnelConnection();
                var connectionInfo = new ConnectionInfo(
                    UwpIpAddress,
                    (int)UwpTunnelPort,
                    Constants.UwpBridgeUserName,
                    new AuthenticationMethod[] {
                        new PrivateKeyAuthenticationMethod(Constants.UwpBridgeUserName,
                              new PrivateKeyFile[] { privateKeyFile }),
                    }
                );
                TunnelConnection = new SshClient(connectionInfo);
                // Connect is retried until the client is connected or two SshConnectionExceptions
                // have occurred. Any other exception type leaves through the outer catch with
                // false.
                int tryConnectionId = 0;
                int tryConnectionNumMax = 2;
                do {
                    try {
                        TunnelConnection.Connect();
                    } catch (Renci.SshNet.Common.SshConnectionException) {
                        tryConnectionId++;
                    }
                } while (tryConnectionId < tryConnectionNumMax && !TunnelConnection.IsConnected);

                // The local endpoint is LocalhostIpAddress:UwpBridgeJalrerenPort. For RTU the
                // remote end is the bridge's own loopback at tunnelPort, and meterAddress is
                // ignored; for TCP it is meterAddress at tunnelPort.
                ForwardedPort = new ForwardedPortLocal(Constants.LocalhostIpAddress, Constants.UwpBridgeJalrerenPort, isRtuConnection ? Constants.LocalhostIpAddress : meterAddress, tunnelPort);
                TunnelConnection.AddForwardedPort(ForwardedPort);
                ForwardedPort.Start();

                result = true;
            } catch (Exception) {
                result = false;
            }
            IsTunnelConnected = result;
            return result;
        }

        /// <summary>
        /// Teardown runs in this order: stop and dispose the forward, remove every forwarded port
        /// while still connected, disconnect, dispose, and drop the client. Exceptions are
        /// swallowed, and IsTunnelConnected ends false either way.
        /// </summary>
        protected void DestroyTunnelConnection()
        {
            try {
                if (TunnelConnection != null)
                {
                    if (ForwardedPort != null)
                    {
                        if (ForwardedPort.IsStarted)
                            ForwardedPort.Stop();
                        ForwardedPort.Dispose();
                    }

                    if (TunnelConnection.IsConnected)
                    {
                        // ToList takes a snapshot, because RemoveForwardedPort changes the
                        // collection being enumerated.
                        foreach (var temp in TunnelConnection.ForwardedPorts.ToList())
                            TunnelConnection.RemoveForwardedPort(temp);
                        TunnelConnection.Disconnect();
                    }

                    TunnelConnection.Dispose();
                    TunnelConnection = null;
                }
            } catch (Exception) { }
            IsTunnelConnected = false;
        }

        /// <summary>
        /// Replaced on every Start. The public half goes to the bridge and the private half signs
        /// the SSH login.
        /// </summary>
        private KeyData AuthenticationKeys { get; set; }
    
        //Generic method to read response from web API
        private static string GetResponse(string targetGetUrl)
        {
            // Returns the response body, or null on any exception, which includes a non-success
            // HTTP status raised as a WebException. Callers treat null and empty alike as "no
            // answer".
            string result = string.Empty;
            try {
                // ServicePointManager.SecurityProtocol is process-wide, so this also affects every
                // other request made through it.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                WebRequest req = WebRequest.Create(targetGetUrl);
                // A null proxy sends the request directly, bypassing any system proxy.
                req.Proxy = null;
                req.Credentials = CredentialCache.DefaultCredentials;
                ((HttpWebRequest)req).ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                using (HttpWebResponse serviceResponse = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(serviceResponse.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            } catch (Exception) {
                result = null;
            }
            return result;
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        private string CreateGetParameters(object parameters)
        {
            return CreateGetParameters(parameters, false);
        }
        /// <summary>
        /// In JSON mode the whole object is serialized, so a Tuple becomes {"Item1":…,"Item2":…}.
        /// Otherwise the method joins name=value pairs of the readable public properties with
        /// '&amp;', without URL escaping. A null property value throws at ToString.
        /// </summary>
        private string CreateGetParameters(object parameters, bool jsonFormat)
        {
            StringBuilder builder = new StringBuilder();
            if (jsonFormat)
            {
                builder.Append(JsonConvert.SerializeObject(parameters));
            }
            else
            {
                foreach (var property in parameters.GetType().GetProperties())
                {
                    if (property.CanRead)
                    {
                        if (builder.Length > 0) builder.Append("&");
                        builder.Append(property.Name + "=" + property.GetValue(parameters, null).ToString());
                    }
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The address setter may stop a bridge that is running at a different address before the
        /// fresh start.
        /// </summary>
        public WebAPIStartResponse Start(string ipAddress, string password)
        {
            UwpIpAddress = ipAddress;
            UwpPassword = password;
            return Start();
        }

        public WebAPIStartResponse Start()
        {
            //Generate server-client SSH keys for authentication
            AuthenticationKeys = KeyGenerator.GenerateEd25519Key();
            // Each Start makes a new key pair; the public key is UTF-8 encoded and then Base64
            // encoded so that it fits inside the JSON payload.
            byte[] publicKeyBytes = Encoding.UTF8.GetBytes(AuthenticationKeys.PublicKey);

            var postParameters = new Tuple<string, string, uint>(UwpPassword, Convert.ToBase64String(publicKeyBytes), UwpTunnelPort);
            // The JSON payload carries Item1 = password, Item2 = key and Item3 = tunnel port, and
            // it is escaped into a single data query parameter.
            string parameters = "?data=" + Uri.EscapeDataString(CreateGetParameters(postParameters, true));
            string targetGetUrl = string.Format(BASE_ENDPOINT, UwpIpAddress, "start", parameters);
            string response = GetResponse(targetGetUrl);
            var result = response == string.Empty || string.IsNullOrEmpty(response)? null : JsonConvert.DeserializeObject<WebAPIStartResponse>(response);
            // Only an OK status marks the bridge as started, records the gateway port and restarts
            // the ping loop. Any other status is returned unchanged for the caller to map.
            if(result != null && result.status == UwpBridge.Enumerators.START_STATUS.OK) {
                IsBridgeAlreadyStartedWebAPI = true;
                RtuPort = result.gatewayport;
                PingUwpThreadStart();
            }
            return result;
        }


        public WebAPIBaseResponse<UwpBridge.Enumerators.STOP_STATUS> Stop()
        {
            var postParameters = new Tuple<string>(UwpPassword);
            string parameters = "?data=" + Uri.EscapeDataString(CreateGetParameters(postParameters, true));
            string targetGetUrl = string.Format(BASE_ENDPOINT, UwpIpAddress, "stop", parameters);
            string response = GetResponse(targetGetUrl);
            // The ping loop is stopped whether or not the bridge answered.
            PingUwpThreadStop();
            return response == string.Empty || string.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<WebAPIBaseResponse<UwpBridge.Enumerators.STOP_STATUS>>(response);
        }

        public WebAPIBaseResponse<UwpBridge.Enumerators.PING_STATUS> PingDevice()
        {
            var postParameters = new Tuple<string>(UwpPassword);
            string parameters = "?data=" + Uri.EscapeDataString(CreateGetParameters(postParameters, true));
            string targetGetUrl = string.Format(BASE_ENDPOINT, UwpIpAddress, "ping", parameters);
            string response = GetResponse(targetGetUrl);
            return response == string.Empty || string.IsNullOrEmpty(response) ? null : JsonConvert.DeserializeObject<WebAPIBaseResponse<UwpBridge.Enumerators.PING_STATUS>>(response);
        }   
        

        /// <summary>
        /// Static and unauthenticated: the query string is empty and the host comes from the
        /// argument, which hides the property of the same name. The body is decrypted with
        /// SxTool.PasswordCryptor before the JSON is parsed. A decryption failure or empty output
        /// gives null.
        /// </summary>
        public static WebAPIInfoResponse InfoDevice(ref QueryCallback result, string UwpIpAddress)
        {
            string parameters = string.Empty;
            string targetGetUrl = string.Format(BASE_ENDPOINT, UwpIpAddress, "info", parameters);
            string response = GetResponse(targetGetUrl);
            if(string.IsNullOrEmpty(response))
                return null;

            string decryptedResponse = null;
            try {
                decryptedResponse = SxTool.PasswordCryptor.PwdDecrypt(response, "");
            } catch (Exception) {
                decryptedResponse = null;
            }

            if (!string.IsNullOrEmpty(decryptedResponse))
                return JsonConvert.DeserializeObject<WebAPIInfoResponse>(decryptedResponse);
            else
                return null;
        }
        //PING Uwp
        private Thread PingUwp_Thread { get; set; }
        private void PingUwpThreadStart()
        {
            // Any earlier ping thread is stopped before a new one starts.
            PingUwpThreadStop();
            PingUwp_Thread = new Thread(() => { PingUwpThread(); });
            PingUwp_Thread.Start();
        }

        private void PingUwpThreadStop()
        {
            if(PingUwp_Thread != null) {
                PingUwp_Thread.Abort();
            }
        }

        private void PingUwpThread()
        {
            // Each pass sleeps first and then pings, so the first ping comes one interval after
            // Start. A missing or non-OK answer is only logged, and exceptions are swallowed so
            // that a failed ping does not end the loop.
            while(PingUwp_Thread != null) {
                try {
                    Thread.Sleep(Constants.UwpBridgePingInterval);
                    var pingResult = PingDevice();
                    if(pingResult?.status != UwpBridge.Enumerators.PING_STATUS.OK) {
                        System.Console.WriteLine("PING ERROR: " + (pingResult == null ? "no answer" : pingResult.error));
                    }
                } catch (Exception) {}
            }
        }

        protected ConnectionUWPBridgeBase() { }
        /// <summary>
        /// These let a live connection be pointed at another device; the second overload also
        /// replaces the bridge address, port and password before doing so.
        /// </summary>
        internal abstract CreateConnectionState SwitchToNewDevice(string targetConnection, int port, int minAddress, int maxAddress, string parity, int stopBits, int timeout);
        internal abstract CreateConnectionState SwitchToNewDevice(string uwpIpAddress, uint uwpConnectionPort, string uwpPassword, string targetConnection, int port, int minAddress, int maxAddress, string parity, int stopBits, int timeout);

        internal abstract void RefreshTunnelConnectionTimeout();
    }
}
