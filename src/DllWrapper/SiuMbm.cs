/*
 * Wraps native M-Bus scan and device-update libraries through P/Invoke and exposes one shared
 * instance. WiredScan stores the caller's QueryCallback, resets the found-device count and starts
 * the native scan with a delegate. The native side calls that delegate once per phase, and each
 * call builds a JSON status, writes it to the callback and releases cqWrapper.Waiter. WirelessScan
 * starts the native wireless scan without a delegate and turns on a 4-second timer that polls the
 * device list and pushes one JSON result per device through Update_Wireless_Scan_Payload. The scan
 * callbacks read scan_Callback, foundDevicesCount and deviceType, so a scan must be started
 * through WiredScan or WirelessScan first.
 */
using System.Net.NetworkInformation;
using System.Globalization;
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Timers;
using JALREREN.Electron.Wrapper.JsonClassSupport;

namespace JALREREN.Electron.Wrapper.DllWrapper
{
    public class SiuMbm
    {
        #region Structures

        /// <summary>
        /// Marshalled to native code as a cdecl function pointer, so it must match the native
        /// callback signature exactly: phase, primary address, presence flag and scan type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Update_Scan_Wired(uint Phase, uint ID, uint Present, uint Scan_Type);

        /// <summary>
        /// Sequential layout keeps the fields in declared order for the native call, and IP_Add is
        /// marshalled as a pointer to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TMBusScanInData
        {
            public byte Scan_Type;
            public byte Sel_Hard;
            public byte App_Reset;
            public byte SNK_NKE;
            public int MBus_Baud;
            public int MBus_Parity;
            public int Cut_After;
            public int En_FixCField;
            public int Val_FixCField;
            public int RemoteTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string IP_Add;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Update_Scan_Wireless(int Index);

        [StructLayout(LayoutKind.Sequential)]
        public struct TMBusWScanInData
        {
            public ushort Sel_Hard;
            public ushort Port;
            public int Mode;
            public int Channel;
            public int RemoteTimeout;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string IP_Add;
        }

        /// <summary>
        /// Filled by the native Get_ID_MBus_Wireless through a ref argument; the timer copies its
        /// LLA fields into the JSON results.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TMBusW_DevStatus
        {
            public byte Message_Type;
            public ushort LLA_Manufacturer;
            public int LLA_Address;
            public byte LLA_Version;
            public byte LLA_DeviceType;
            public ushort ALA_Manufacturer;
            public int ALA_Address;
            public byte ALA_Version;
            public byte ALA_DeviceType;
            public sbyte RSSI;
            public double LastArrived;
            public bool Cripted;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TUpdate_Rec
        {
            public byte Write_Firm;
            public byte Read_Firm;
            public byte Write_Conf;
            public byte Read_Conf;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path_Firm;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path_Conf;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string IP_Address;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Update_Status(byte Init, byte Firm, byte Proj, byte Progress);

        [StructLayout(LayoutKind.Sequential)]
        public struct TUpdate_Status
        {
            public byte Init_Status;
            public byte Firm_Status;
            public byte Conf_Status;
            public byte Progress_Status;
        }

        #endregion

        public bool StopScanWireless = true;

        public string UpdateProgressDescription { get; set; } = string.Empty;

        private readonly int SIUMBM_DEVICE_VERSION;
        /// <summary>
        /// Holding the delegates in static fields keeps them reachable, so the function pointers
        /// handed to native code stay valid while the native side may call them.
        /// </summary>
        private static Update_Status UpdateStatus;

        public static Update_Scan_Wired UpdateScanWired;
        public static Update_Scan_Wireless UpdateScanWireless;

        /// <summary>
        /// Its Waiter is set by Update_Progress and by the wired scan callback to release whichever
        /// code is waiting for a result.
        /// </summary>
        private CefQueryWrapper? cqWrapper;

        /// <summary>
        /// Assigned at the start of each scan, and every later scan callback writes its JSON into
        /// this object's Success.
        /// </summary>
        public QueryCallback scan_Callback;


        [DllImport("ADFweb_Update.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Build_Bank(int TypeDevice, int Version, string Path_Xml, string Path_Bin);
        [DllImport("ADFweb_Update.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Update_Device(Update_Status aFunc, int TypeDevice, int Version, TUpdate_Rec UpdateOpt, TUpdate_Status AStatus);
        [DllImport("ADFweb_Update.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Update_Status_ref(ref TUpdate_Status status);

        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init_Scan();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeInit_Scan();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Start_Scan(TMBusScanInData a, Update_Scan_Wired Update, string File_XML_Scan);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Stop_Scan();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Abort_Scan();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int In_Scan(ref int NumSlavePresent);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_ID_MBus_Wired(int Index, ref uint ID_Primary, ref uint ID_Secondary);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Save_XML_Configuration(int TypeDevice, int Version, int BCDToInt, string FileXML_Conf, int Modbus_Start, bool Append);

        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Start_Scan_Wireless(TMBusWScanInData a, Update_Scan_Wireless Update, string File_XML_Scan);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Stop_Scan_Wireless();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Abort_Scan_Wireless();
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_ID_MBus_Wireless(int Index, [MarshalAs(UnmanagedType.Struct)] ref TMBusW_DevStatus status);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Get_ID_MBus_Wireless2(int Index);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Insert_MBus_Wireless_Key(int Index, string KeyStr);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Save_Slaves_Wireless_XML(string FileName);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Save_XML_Configuration_Wireless(int TypeDevice, int Version, int BCDToInt, string FileXML_Conf, int Modbus_Start, bool Append);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Num_MBus_Wireless_Device(ref bool New_Frames);
        [DllImport("ADFweb_MBus_Scan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Get_Name_Manufacturer(int Manufacturer);

        private static SiuMbm? instance;

        public static SiuMbm GetInstance()
        {

            return GetInstance(null);
        }

        /// <summary>
        /// Only the first call creates the instance and stores _cqWrapper, and every later call
        /// returns that same object and ignores its argument. If the parameterless overload runs
        /// first, cqWrapper stays null for the life of the instance.
        /// </summary>
        public static SiuMbm GetInstance(CefQueryWrapper? _cqWrapper)
        {

            if (instance == null)
            {
               instance = new SiuMbm(_cqWrapper);
            }

            return instance;
        }


        /// <summary>
        /// Binds the static delegates to this instance's handlers and creates the polling timer in
        /// a disabled state.
        /// </summary>
        private SiuMbm(CefQueryWrapper? _cqWrapper)
        {
            cqWrapper = _cqWrapper;
            UpdateStatus = new Update_Status(Update_Progress);
            UpdateScanWired = new Update_Scan_Wired(Update_ScanWired_Callback);
            SetupTimer();
        }

        private static System.Timers.Timer? readingTimer;
        private void SetupTimer()
        {
            // Interval is 4000 ms, and with AutoReset on, Elapsed fires repeatedly on a
            // thread-pool thread until Enabled is set to false.
            readingTimer = new System.Timers.Timer(4000);
            readingTimer.Elapsed += OnTimedEvent;
            readingTimer.AutoReset = true;
            readingTimer.Enabled = false;
        }

        /// <summary>
        /// Matches by substring, so any name containing "SIU-MBM01" maps to 67044 and every other
        /// name maps to 67083. A null name throws.
        /// </summary>
        public static int DeviceNameToType(string deviceName)
        {
            if (deviceName.IndexOf("SIU-MBM01") >= 0)
            {
                return 67044;
            }
            else
            {
                return 67083;
            }
        }

        public static string GetOrCreateWorkingDirectory()
        {
            // The trailing separator lets callers append a file name with Path.Combine, and
            // CreateDirectory is only reached when the folder is missing.
            string tempDir = Path.Combine(Path.GetTempPath(), "SIUMBMConf\\");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            return tempDir;
        }

        /// <summary>
        /// Stores the latest update state as JSON in UpdateProgressDescription for polling, and
        /// releases the waiter at certain configuration statuses.
        /// </summary>
        public void Update_Progress(byte init, byte firm, byte proj, byte progress)
        {
            // Progress is clamped to 100. For example, init 1, firm 3, proj 5, progress 250 gives
            // " { "init": 1, "firmware": 3, "configuration": 5, "progress": 100 }".
            string data = $" {{ \"init\": {init:D}, \"firmware\": {firm:D}, \"configuration\": {proj:D}, \"progress\": {Math.Min((int)progress, 100):D} }}";
            UpdateProgressDescription = data;
            if (!string.IsNullOrEmpty(data))
            {
                // Configuration status 2 or any value from 5 to 255 releases the waiter, while 0,
                // 1, 3 and 4 leave it blocked.
                if ((proj >= 5 || proj == 2))
                {
                    cqWrapper.Waiter.Set();
                }
            }
        }

        /// <summary>
        /// Returns true only for IPStatus.Success, so a timeout or any other reply status gives
        /// false. The timeout is in milliseconds.
        /// </summary>
        public static bool PingDevice(string ipAddress, int timeout)
        {
            using var ping = new Ping();
            var response = ping.Send(ipAddress, timeout);
            return response.Status == IPStatus.Success;
        }


        public string? Update_Wired_Scan_Response { get; set; }
        public dynamic? Update_Wired_Scan_Payload { get; set; }

        /// <summary>
        /// Reset to zero when a scan starts and incremented once per reported device. The wired
        /// callback also uses it as the index into the native device list.
        /// </summary>
        public int foundDevicesCount;

        private void OnDeviceFound()
        {
            foundDevicesCount++;
        }

        public int GetFoundDevices()
        {
            return foundDevicesCount;
        }

        public int deviceType;
        public int GetDeviceType()
        {
            return deviceType;
        }

        // Callback function del dispositivo (chiamata più volte per ogni fase)
        public void Update_ScanWired_Callback(uint phase, uint id, uint present, uint scanType)
        {



            // Each call yields one JSON status. When a device is present, its addresses are read
            // before the count is incremented.
            Console.WriteLine("####### Update_ScanWired_Callback ###### phase " + phase);

            // Defaults to the address supplied by the native call, with secondary 0, for phases
            // that report no device.
            uint primId = id;
            uint secId = 0;
            if ((present > 0))
            {
                // The count before increment serves as the index, so the first found device is
                // read from index 0 and the second from index 1.
                Get_ID_MBus_Wired(GetFoundDevices(), ref primId, ref secId);

                OnDeviceFound();
            }

            // Any present value above zero triggers the lookup, but "found" is true only when
            // present equals 1. Invariant culture keeps the numbers free of locale formatting.
            Update_Wired_Scan_Response = string.Format(CultureInfo.InvariantCulture, "{{\"scanPhase\": {0}, \"currentAddress\": {1}, \"found\": {2}, \"secondaryAddress\": {3}}}",
                phase, primId, (present == 1 ? "true" : "false"), secId);

            if (scan_Callback is not null)
            {

                scan_Callback.Success = Update_Wired_Scan_Response;

                // Save XML file

                if ((phase > 2))
                {
                    // For every phase above 2, writes the scanned configuration to M_Bus.xml in
                    // the working directory, with Modbus start 1 and Append false.
                    Save_XML_Configuration(this.GetDeviceType(),
                                           this.SIUMBM_DEVICE_VERSION,
                                           0,
                                           Utils.ToUnicode(Path.Combine(GetOrCreateWorkingDirectory(), "M_Bus.xml")),
                                           1,
                                           false);

                }

                Console.WriteLine("SET Update_Wired_Scan - phase: " + phase);
                // Set after every phase so the waiting request can read the Success just written.
                cqWrapper.Waiter.Set();
            }

            if (Update_Wired_Scan_Payload != null)
            {
                Console.WriteLine(Update_Wired_Scan_Response);

                // The dynamic payload is invoked with the callback object, whether or not a scan
                // callback was stored.
                Update_Wired_Scan_Payload(scan_Callback);
            }
        }


        /// <summary>
        /// State is assigned before Start_Scan so that callbacks see the new result object and a
        /// count of zero. A return value other than 1 marks the result with an error, and on
        /// success the result is filled only by later callbacks.
        /// </summary>
        internal void WiredScan(ref QueryCallback result, TMBusScanInData scanSettings, string path, bool isWireless, int deviceType)
        {
            scan_Callback = result;
            foundDevicesCount = 0;
            this.deviceType = deviceType;
            this.isWireless = isWireless;
            if (Start_Scan(scanSettings, UpdateScanWired, path) != 1)
            {
                result.SetError(QueryCallback.CodeEnum.Zero, "Failed to start scan");
            }
        }

        /// <summary>
        /// Passes no native callback, so results come only from timer polling. On failure it
        /// returns before the timer is enabled. On success it reports phase 2 with nothing found
        /// yet.
        /// </summary>
        internal void WirelessScan(ref QueryCallback result, TMBusWScanInData scanSettings, string path, bool isWireless, int deviceType)
        {
            scan_Callback = result;
            foundDevicesCount = 0;
            this.deviceType = deviceType;
            this.isWireless = isWireless;
            if (Start_Scan_Wireless(scanSettings, null, path) != 1)
            {
                result.SetError(QueryCallback.CodeEnum.Zero, "Failed to start scan");
                return;
            }
            readingTimer.Enabled = true;
            result.Success = "{\"scanPhase\": 2, \"currentAddress\": 0, \"found\": false}";
        }
        public string? Update_Wireless_Scan_Response { get; set; }
        public dynamic? Update_Wireless_Scan_Payload { get; set; }

        private void Update_ScanWireless_Callback(int index)
        {
            TMBusW_DevStatus status = default;

            if (Get_ID_MBus_Wireless(index, ref status) == 1)
            {

                OnDeviceFound();


                var manuName = Marshal.PtrToStringAnsi(Get_Name_Manufacturer(status.LLA_Manufacturer));

                Update_Wireless_Scan_Response = string.Format(CultureInfo.InvariantCulture, "{{\"scanPhase\": 2, \"found\": true, \"currentAddress\": {0}, \"messageType\": {1}, \"manufacturer\": \"{2}\", \"version\": {3}, \"deviceType\": {4}, \"RSSI\": {5}, \"cripted\": {6} }}",
                    status.LLA_Address,
                    status.Message_Type,
                    manuName,
                    status.LLA_Version,
                    status.LLA_DeviceType,
                    status.RSSI,
                    (status.Cripted ? "true" : "false"));


                scan_Callback.Success = Update_Wireless_Scan_Response;

                Update_Wireless_Scan_Payload(scan_Callback);
            }
        }

        /// <summary>
        /// Acts only when the count is non-negative and the native side reports new frames. The
        /// non-short-circuit &amp; still evaluates both operands.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            bool newFrames = false;

            int ret = Num_MBus_Wireless_Device(ref newFrames);

            if (ret >= 0 & newFrames)
            {
                // Reused across iterations, so each successful lookup overwrites the previous
                // device's fields.
                TMBusW_DevStatus status = default;

                // Every index from 0 to ret-1 is queried again on each tick with new frames, so
                // devices seen earlier are reported again.
                for (int i = 0; i < ret; i++)
                {
                    if (Get_ID_MBus_Wireless(i, ref status) == 1)
                    {

                        OnDeviceFound();

                        var manuName = Marshal.PtrToStringAnsi(Get_Name_Manufacturer(status.LLA_Manufacturer));

                        // Kept as the text of the last reported device, while the callback
                        // receives the serialized object built below.
                        Update_Wireless_Scan_Response = string.Format(CultureInfo.InvariantCulture,
                            "{{\"scanPhase\": 2, \"found\": true, \"currentAddress\": {0}, \"messageType\": {1}, \"manufacturer\": \"{2}\", \"version\": {3}, \"deviceType\": {4}, \"RSSI\": {5}, \"cripted\": {6}, \"deviceIndex\": {7} }}",
                            status.LLA_Address,
                            status.Message_Type,
                            manuName,
                            status.LLA_Version,
                            status.LLA_DeviceType,
                            status.RSSI,
                            (status.Cripted ? "true" : "false"),
                            i);

                        // RSSI is stored as a string, so in the serialized JSON a reading of -70
                        // appears as "-70" rather than the number used in the formatted response.
                        SiuWirelessScan result = new SiuWirelessScan
                        {
                            scanPhase = 2,
                            found = true,
                            currentAddress = status.LLA_Address,
                            messageType = status.Message_Type,
                            manufacturer = manuName,
                            version = status.LLA_Version,
                            deviceType = status.LLA_DeviceType,
                            RSSI = status.RSSI.ToString(),
                            cripted = status.Cripted,
                            deviceIndex = i
                        };

                        // Success is overwritten for each device, so each payload call carries
                        // only the current device.
                        scan_Callback.Success = Newtonsoft.Json.JsonConvert.SerializeObject(result);

                        Update_Wireless_Scan_Payload(scan_Callback);
                    }
                }
            }
        }

        /// <summary>
        /// Only starts or stops polling and leaves the native wireless scan itself untouched.
        /// </summary>
        internal void SetWirelessScanTimer(bool status)
        {
           readingTimer.Enabled = status;
        }

        /// <summary>
        /// Written by both scan entry points to record which kind of scan last started.
        /// </summary>
        public bool isWireless = false;

    }

}
