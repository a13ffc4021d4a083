/*
 * Holds offline configuration rows and two one-time rewrites of their Devices column, a
 * ';'-separated list of device entries. AddDeviceIdToDevicesColumn prefixes each entry with its
 * 1-based position and an underscore. FixDeviceIdToDevicesColumn trims entries with several
 * underscore parts back to their last two. Both methods read every row into a dictionary first,
 * then update each non-blank row by ID on the same connection.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace JALREREN.Electron.Wrapper.Database
{
    public class OfflineConfiguration
    {
        public int ID { get; set; } = 0;
        public string Name { get; set; } = null;
        public string Devices { get; set; } = null;
        public string DevicesOrder { get; set; } = null;
        public int Speed { get; set; } = 0; //speed
        public string Parity { get; set; } //parity
        public int StopBits { get; set; } = 0; //stopBits
        public int Timeout { get; set; } = 0; //timeout
        public string Configuration { get; set; } = null;
        public string Port { get; set; }

        public static void AddDeviceIdToDevicesColumn()
        {
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // The rows are copied into a dictionary keyed by ID before any update runs.
                var deprecatedOfflineConfigurations = connectionDB.Query(@"
SELECT ID, Devices
FROM offlineConfigurations
ORDER BY ID
");
                Dictionary<int, string> deprecatedOfflineConfigurationsList = deprecatedOfflineConfigurations.ToDictionary(row => (int)row.ID, row => (string)row.Devices);

                foreach (KeyValuePair<int, string> item in deprecatedOfflineConfigurationsList)
                {
                    // Rows whose Devices is null, empty or whitespace are skipped and stay
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(item.Value) == false)
                    {
                        // Numbering restarts at 1 for each row, so "7;9" becomes "1_7;2_9".
                        // Running this again adds another prefix, giving "1_1_7".
                        string[] devicesIdList = item.Value.Split(';');

                        int newId = 1;
                        string newValue = string.Empty;
                        for (int i = 0; i < devicesIdList.Length; i++)
                        {
                            devicesIdList[i] = newId.ToString() + "_" + devicesIdList[i];

                            newId++;
                        }
                        newValue = string.Join(";", devicesIdList);

                        connectionDB.Execute(@"
UPDATE offlineConfigurations
SET
    Devices = @newValue
WHERE 
    ID = @ID
", new {newValue = string.IsNullOrEmpty(newValue) ? item.Value : newValue, ID = item.Key});
                    }
                }
            }
        }

        public static void FixDeviceIdToDevicesColumn()
        {
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                var deprecatedOfflineConfigurations = connectionDB.Query(@"
SELECT ID, Devices
FROM offlineConfigurations
ORDER BY ID
");
                Dictionary<int, string> deprecatedOfflineConfigurationsList = deprecatedOfflineConfigurations.ToDictionary(row => (int)row.ID, row => (string)row.Devices);

                string newValue;
                foreach (KeyValuePair<int, string> item in deprecatedOfflineConfigurationsList)
                {
                    if (string.IsNullOrWhiteSpace(item.Value) == false)
                    {
                        string[] devicesIdList = item.Value.Split(';');

                        newValue = string.Empty;
                        for (int i = 0; i < devicesIdList.Length; i++)
                        {
                            // Keeps the last two '_' parts, so "1_1_7" becomes "1_7" and "3_2_1_5"
                            // becomes "1_5". Entries without '_' stay as they are.
                            string[] idParts = devicesIdList[i].Split('_');

                            //IGNORE EXCEPTION ON 1_1-1-1
                            if (idParts.Length > 1)
                            {
                                devicesIdList[i] = idParts[idParts.Length-2] + "_" + idParts[idParts.Length - 1];
                            }
                        }

                        newValue = string.Join(";", devicesIdList);

                        connectionDB.Execute(@"
UPDATE offlineConfigurations
SET
    Devices = @newValue
WHERE 
    ID = @ID
", new {newValue = string.IsNullOrEmpty(newValue) ? item.Value : newValue, ID = item.Key});
                    }
                }
            }
        }
    }
}
