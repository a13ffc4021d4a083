/*
 * Plain property-bag types describe a device: Device nests a firmware, which nests a
 * versionVariants that holds no data. Nothing is initialised, so strings and nested objects stay
 * null until they are set.
 */
namespace JALREREN.Electron.Wrapper.Manager
{
    public class Device
    {
        public string deviceName { get; set; }

        public string endianness { get; set; }

        public string series { get; set; }

        public string AV { get; set; }

        public bool configurableRatio { get; set; }

        public int CTxVTmax { get; set; }

        public int phases { get; set; }

        /// <summary>
        /// Null on a freshly constructed Device, so check it before reading version or revision.
        /// </summary>
        public firmware firmware { get; set; }

        public Device()
        {
        }
    }

    public class firmware
    {
        public string version { get; set; }

        public string revision { get; set; }

        public versionVariants versionVariants { get; set; }

        public firmware()
        {
        }
    }

    public class versionVariants
    {
        public versionVariants()
        {
        }
    }
}
