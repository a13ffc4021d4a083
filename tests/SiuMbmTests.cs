using System;
using System.IO;
using System.Linq;
using System.Threading;
using JALREREN.Electron.Wrapper.DllWrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JALREREN.Electron.Wrapper.Tests
{
    /// <summary>
    /// The scans run on the stand-in for the vendor's library (stubs/SiuMbm), with the meters of a
    /// file that SIUMBM_METERS names.
    /// </summary>
    public class SiuMbmTests : HostTest
    {
        /// <summary>
        /// Each test gets its own meters file under a fresh name; SIUMBM_METERS is process-wide, so
        /// the last constructor run decides which file the library reads.
        /// </summary>
        public SiuMbmTests()
        {
            string meters = Path.Combine(Path.GetTempPath(), "siumbm-" + Guid.NewGuid() + ".txt");
            // The wired test expects these primary and secondary addresses in order, and the
            // wireless test expects these manufacturers, RSSI values and encryption flags.
            File.WriteAllLines(meters, new[] { "wired 5 12345678", "wired 17 87654321", "wireless KAM 11223344 1 7 -60 68 0", "wireless ABB 55667788 2 4 -72 122 1" });
            Environment.SetEnvironmentVariable("SIUMBM_METERS", meters);
        }

        private void WaitFor(Func<bool> condition, int milliseconds)
        {
            // Polls every 50 ms, so 10000 allows up to 200 checks. It returns quietly on timeout
            // and leaves the assertions after it to fail.
            for (int i = 0; i < milliseconds / 50 && !condition(); i++)
                Thread.Sleep(50);
        }

        [Fact]
        public void WiredScanReportsTheMetersFoundAndSavesThem()
        {
            string saved = Path.Combine(SiuMbm.GetOrCreateWorkingDirectory(), "M_Bus.xml");
            // Removed first so the file read below can only come from this scan.
            File.Delete(saved);

            JToken first = Json(Invoke("WiredScan", new { deviceName = "SIU-MBM01", scanSettings = new { Scan_Type = 1, MBus_Baud = 2400 }, scanFile = "scan.xml" }));

            Assert.Equal(1, (int)first["scanPhase"]);
            // Phase 3 ends the scan; the found reports are only counted after it.
            WaitFor(() => PushedNow.Any(p => p.Contains("\"scanPhase\": 3")), 10000);
            var found = PushedNow.Select(JToken.Parse).Where(p => (bool)p["found"]).ToList();
            Assert.Equal(new[] { 5, 17 }, found.Select(p => (int)p["currentAddress"]));
            Assert.Equal(new[] { 12345678, 87654321 }, found.Select(p => (int)p["secondaryAddress"]));
            string xml = File.ReadAllText(saved);
            // 67044 is what DeviceNameToType gives for a name containing SIU-MBM01.
            Assert.Contains("TypeDevice=\"67044\"", xml);
            Assert.Contains("Primary=\"17\" Secondary=\"87654321\"", xml);
        }

        [Fact]
        public void WirelessScanReportsEachRadioMeterUntilTheTimerStops()
        {
            // The call answers at once with phase 2; the meters themselves arrive only as pushes.
            Assert.Equal("{\"scanPhase\": 2, \"currentAddress\": 0, \"found\": false}", Invoke("WirelessScan", new { deviceName = "SIU-MBM02", scanSettings = new { Mode = 1 } }).Success);

            WaitFor(() => PushedNow.Count >= 2, 6000);
            var meters = PushedNow.Take(2).Select(JToken.Parse).ToList();
            Assert.Equal(new[] { "KAM", "ABB" }, meters.Select(m => (string)m["manufacturer"]));
            Assert.Equal(new[] { 11223344, 55667788 }, meters.Select(m => (int)m["currentAddress"]));
            Assert.Equal(new[] { "-60", "-72" }, meters.Select(m => (string)m["RSSI"]));
            Assert.Equal(new[] { 0, 1 }, meters.Select(m => (int)m["deviceIndex"]));
            Assert.Equal(new[] { false, true }, meters.Select(m => (bool)m["cripted"]));

            Invoke("SetWirelessScanTimer", new { enabled = false });
            // The 500 ms lets a push already under way land before the clear. The following 4.5 s
            // of silence shows the timer stopped.
            Thread.Sleep(500);
            lock (Pushed) Pushed.Clear();
            Thread.Sleep(4500);
            Assert.Empty(Pushed);
        }

        [Fact]
        public void DeviceNameToTypeKnowsTheFirstModelOnly()
        {
            Assert.Equal(67044, SiuMbm.DeviceNameToType("Gateway SIU-MBM01-A"));
            Assert.Equal(67083, SiuMbm.DeviceNameToType("SIU-MBM02"));
            // Only names containing SIU-MBM01 map to 67044; every other name, empty included,
            // gives 67083.
            Assert.Equal(67083, SiuMbm.DeviceNameToType(""));
        }

        [Fact]
        public void UpdateProgressCapsTheProgressAndReleasesTheWaitingQuery()
        {
            SiuMbm siuMbm = SiuMbm.GetInstance();
            // Reset so the waiter's state below comes only from these calls.
            wrapper.Waiter.Reset();

            // A progress of 130 is capped at 100. Only the third argument decides the release: 2
            // and 5 set the waiter, 3 and 4 leave it unset.
            siuMbm.Update_Progress(1, 2, 3, 130);
            Assert.Equal(100, (int)JToken.Parse(siuMbm.UpdateProgressDescription)["progress"]);
            Assert.False(wrapper.Waiter.WaitOne(0));
            siuMbm.Update_Progress(1, 2, 2, 10);
            Assert.True(wrapper.Waiter.WaitOne(0));
            siuMbm.Update_Progress(1, 2, 4, 10);
            Assert.False(wrapper.Waiter.WaitOne(0));
            siuMbm.Update_Progress(1, 2, 5, 10);
            Assert.True(wrapper.Waiter.WaitOne(0));
        }
    }
}
