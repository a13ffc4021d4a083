using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.Manager
{
    /// <summary>
    /// The device templates, keyed by identification code, from devices.json beside the assembly.
    /// </summary>
    public class JsonDevice
    {
        private static JsonDevice instance;

        public Dictionary<int, Device> DicAvailableDevices { get; }

        private JsonDevice()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(JsonDevice).Assembly.Location), "devices.json");
            DicAvailableDevices = JsonConvert.DeserializeObject<Dictionary<int, Device>>(File.ReadAllText(file));
        }

        public static JsonDevice GetInstance()
        {
            return instance ?? (instance = new JsonDevice());
        }
    }
}
