/*
 * Stores and loads bridge records in a local SQLite database through Dapper, with the MAC address
 * deciding which row a bridge belongs to. StoreBridge asks GetIdByMAC whether a row exists,
 * updates or inserts to match, then reloads ID; GetBridge reads one row back by ID. Each method
 * opens its own connection to Constants.SQLiteFullPath.
 */
using System;
using System.Data.Linq.Mapping;
using System.Data.SQLite;
using System.Linq;
using Dapper;

namespace JALREREN.Electron.Wrapper.Database
{
    public class UwpBridge
    {
        [Column(Storage = "UwpBridge_ID", CanBeNull = false)]
        public int ID { get; set; }
        public string Name { get; set; }
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string Firmware { get; set; }
        public string Family { get; set; }
        public bool IsDhcp { get; set; }

        public bool StoreBridge()
        {
            bool success = false;

            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
            {
                int result = 0;

                // A positive ID means a row with this MacAddress already exists, so it is updated
                // rather than inserted again.
                if (GetIdByMAC() > 0)
                {
                    result = conn.Execute(@"
UPDATE uwpBridges SET 
    Name = @Name, 
    IpAddress = @IpAddress , 
    Firmware = @Firmware, 
    Family = @Family, 
    IsDhcp = @IsDhcp
WHERE MacAddress = @MacAddress;
", this);
                }
                else
                {
                    result = conn.Execute(@"
INSERT INTO uwpBridges 
    (Name, MacAddress, IpAddress, Firmware, Family, IsDhcp)
VALUES 
    (@Name, @MacAddress, @IpAddress, @Firmware, @Family, @IsDhcp);
", this);

                }
                // Only exactly one affected row counts as success; an update that matches several
                // rows sharing a MAC returns false.
                success = result == 1 ? true : false;
                // Reads the ID back so that a newly inserted row's generated ID reaches this
                // object.
                ID = GetIdByMAC();
            }


            return success;
        }

        private int GetIdByMAC()
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
            {
                // The count aggregate makes the query return one row even when nothing matches, so
                // First() finds a row and coalesce turns the missing ID into 0.
                var retval = conn.Query(@"
SELECT count(ID), coalesce(ID, 0) ID
FROM uwpBridges
WHERE MacAddress = @MacAddress;
", new { MacAddress = this.MacAddress }).First();
                return (int)retval.ID;
            }
        }

        public static UwpBridge GetBridge(int id)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Constants.SQLiteFullPath + ";Version=3"))
            {
                var retval = conn.Query<UwpBridge>(@"
SELECT ID, Name, MacAddress, IpAddress, Firmware, Family, IsDhcp 
FROM uwpBridges
WHERE ID = @ID
", new { ID = id }).ToList();
                // Returns null when no row has this ID.
                if (retval.Count == 1)
                {
                    return retval[0];
                }
            }
            return null;
        }

    }
}
