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
            // CodeBase is where the assembly was loaded from, also when a runner shadow-copies it.
            string file = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(JsonDevice).Assembly.CodeBase).LocalPath), "devices.json");
            DicAvailableDevices = JsonConvert.DeserializeObject<Dictionary<int, Device>>(File.ReadAllText(file));
        }

        public static JsonDevice GetInstance()
        {
            return instance ?? (instance = new JsonDevice());
        }
    }
}
