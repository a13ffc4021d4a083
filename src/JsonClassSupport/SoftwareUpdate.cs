/*
 * Reports the running version, read from Constants on each construction, next to any available
 * update, and tracks the state of its download. Error starts as an empty string, so an error-free
 * status never holds null.
 */
namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class SoftwareUpdate
    {
        public string CurrentVersion { get; set; } = Constants.CurrentVersion;
        public string CurrentVersionInfo { get; set; } = Constants.CurrentVersionInfo;
        public string AvailableVersion { get; set; }
        public string AvailableVersionReleaseNotes { get; set; }
        public bool IsAvailableUpdate { get; set; }
    }

    public class SoftwareUpdateDownloadStatus
    {
        public bool IsDownloading { get; set; }
        public bool IsDownloaded { get; set; }
        public string Error { get; set; } = string.Empty;
        public double Progress { get; set; }
    }
}
