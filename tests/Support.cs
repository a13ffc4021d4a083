using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALREREN.Electron.Wrapper;
using ModbusDevice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALREREN.Electron.Wrapper.Tests
{
    /// <summary>
    /// Does the host's part as edge-js does: one CefQueryWrapper, queries with a command, a JSON
    /// request and a payload that records what is pushed. Each test gets a new database file.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static CefQueryWrapper wrapper;
        private static int nextPort = 15020;
        private static MeterSimulator serialMeters;
        private readonly List<MeterSimulator> meters = new List<MeterSimulator>();

        /// <summary>The project's end of the virtual serial line (stubs/SerialLine).</summary>
        protected const string SerialPort = "/dev/ttyUSB90";

        /// <summary>The Success text of everything pushed to the payload, as it was when pushed.</summary>
        protected readonly List<string> Pushed = new List<string>();

        protected HostTest()
        {
            Constants.SQLiteFullPath = Path.Combine(Path.GetTempPath(), "wrapper-tests", Guid.NewGuid() + ".sqlite");
            wrapper = wrapper ?? new CefQueryWrapper();
            Manager.Database.GetInstance();
        }

        /// <summary>A copy of Pushed, safe while a scan thread still pushes.</summary>
        protected List<string> PushedNow
        {
            get { lock (Pushed) return Pushed.ToList(); }
        }

        protected Func<object, Task<object>> Payload => pushed =>
        {
            lock (Pushed)
                Pushed.Add(((QueryCallback)pushed).Success);
            return Task.FromResult<object>(null);
        };

        /// <summary>A JS object whose notify function records what is pushed.</summary>
        protected object Subscriber
        {
            get
            {
                IDictionary<string, object> subscriber = new ExpandoObject();
                subscriber["notify"] = Payload;
                return subscriber;
            }
        }

        protected QueryCallback Invoke(string command, object request = null, object payload = null)
        {
            IDictionary<string, object> input = new ExpandoObject();
            input["command"] = command;
            input["request"] = request == null ? null : request as string ?? JsonConvert.SerializeObject(request);
            input["payload"] = payload ?? Payload;
            return (QueryCallback)wrapper.Invoke(input).Result;
        }

        protected static JToken Json(QueryCallback result)
        {
            Assert.False(result.IsError, result.ErrorMessage);
            return JToken.Parse(result.Success);
        }

        /// <summary>Meters answering Modbus TCP on the given loopback addresses, on a port of their own.</summary>
        protected MeterSimulator StartMeters(object map, out int port, params string[] ipAddresses)
        {
            MeterSimulator simulator = new MeterSimulator(JsonConvert.SerializeObject(map));
            port = Interlocked.Increment(ref nextPort);
            foreach (string ipAddress in ipAddresses)
                simulator.ServeTcp(ipAddress, port);
            meters.Add(simulator);
            return simulator;
        }

        /// <summary>
        /// The meters on the serial line: unit 3 (a meter, code 100) and unit 5 (code 1664), reset
        /// for each test.
        /// </summary>
        protected MeterSimulator SerialMeters()
        {
            if (serialMeters == null)
            {
                serialMeters = new MeterSimulator(JsonConvert.SerializeObject(SerialMap));
                serialMeters.ServeRtu("/dev/ttyUSB91");
            }
            foreach (var unit in SerialMap)
                foreach (var register in unit.Value["registers"])
                    serialMeters[int.Parse(unit.Key), int.Parse(register.Key)] = register.Value;
            return serialMeters;
        }

        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, ushort>>> SerialMap = new Dictionary<string, Dictionary<string, Dictionary<string, ushort>>>
        {
            ["3"] = new Dictionary<string, Dictionary<string, ushort>> { ["registers"] = new Dictionary<string, ushort> { ["11"] = 100, ["770"] = 3, ["771"] = 7, ["4096"] = 10, ["4097"] = 20, ["8192"] = 3 } },
            ["5"] = new Dictionary<string, Dictionary<string, ushort>> { ["registers"] = new Dictionary<string, ushort> { ["11"] = 1664, ["770"] = 1, ["771"] = 2 } },
        };

        /// <summary>A meter with identification code 100, firmware 3.7 and registers 0x1000.. as given.</summary>
        protected static object Meter(params ushort[] fromHex1000)
        {
            Dictionary<string, ushort> registers = new Dictionary<string, ushort> { ["11"] = 100, ["770"] = 3, ["771"] = 7 };
            for (int i = 0; i < fromHex1000.Length; i++)
                registers[(0x1000 + i).ToString()] = fromHex1000[i];
            return new { registers };
        }

        public virtual void Dispose()
        {
            foreach (MeterSimulator simulator in meters)
                simulator.Stop();
        }
    }
}
