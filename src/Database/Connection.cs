/*
 * Maps rows of the SQLite connections table to objects holding serial and bridge link settings,
 * and saves, loads, lists and clears them with Dapper, opening a new connection to the database
 * file for each call. The Preset property carries a parsed bridge settings object. It is stored as
 * JSON text in the Preset column: it is written through GetSerializedDbPreset on save and read
 * back through the private DbPreset setter, because the SELECTs alias the column to that name.
 * GetRecentConnections first waits briefly on a check through the database manager before it
 * queries.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using JALREREN.Electron.Wrapper.JsonClassSupport;

namespace JALREREN.Electron.Wrapper.Database
{
    public class Connection
    {
        public int ID { get; set; } = 0;
        public string ConnectionName { get; set; } = null;
        public string Port { get; set; } = string.Empty;
        public string PortTo { get; set; } = null;
        public int Speed { get; set; } = 0;
        public string Parity { get; set; } = string.Empty;
        public int StopBits { get; set; } = 0;
        public int Timeout { get; set; } = 0;
        public int MinAddr { get; set; } = 0;
        public int MaxAddr { get; set; } = 0;
        public int DevicesCount { get; set; } = 0;
        public bool IsAuto { get; set; } = false;
        public bool IsFav { get; set; } = false;
        public double Timestamp { get; set; } = 0;
        public bool IsSuccessful { get; set; } = false;
        public string LoraPortName { get; set; } = null;
        public ConnectionTypeEnum ConnectionTypeID { get; set; } = 0;
        public bool ShowInRecents { get; set; } = false;
        private object _Preset = null;
        /// <summary>
        /// Write-only target for the Preset column when loading. Null or empty text leaves Preset
        /// untouched, and any other text is parsed, so invalid JSON gives a null Preset.
        /// </summary>
        private string DbPreset { set { if(!string.IsNullOrEmpty(value)) { Preset = GetPresetParsedObject(value); } } }
        /// <summary>
        /// Holds either a parsed preset or raw text. When text was assigned directly, each get
        /// parses it again and returns the result without storing it.
        /// </summary>
        public object Preset
        {
            get
            {
                if(_Preset is string)
                {
                    return GetPresetParsedObject((string)_Preset);
                }

                return _Preset;
            }
            set
            {
                _Preset = value;
            }
        }

        /// <summary>
        /// GetPresetParsedObject
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private object GetPresetParsedObject(string value)
        {
            // Picks the class by whether an isGateway key is present, whatever its value:
            // {"isGateway":false} still gives the TCP type, while JSON without that key gives the
            // RTU type. Text that is not a JSON object, or that cannot be converted, gives null.
            try
            {
                JObject jsonObject = JObject.Parse(value);
                if (jsonObject["isGateway"] != null)
                {
                    return jsonObject.ToObject<ModbusConnectUwpBridgeTCP>();
                }

                return jsonObject.ToObject<ModbusConnectUwpBridgeRTU>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// GetSerializedDbPreset
        /// </summary>
        /// <returns></returns>
        private string GetSerializedDbPreset()
        {
            // Serializes whatever Preset returns, so raw preset text is stored in its parsed and
            // re-serialized form, and a null preset stores NULL.
            if(Preset != null)
            {
                return JsonConvert.SerializeObject(Preset);
            }

            return null;
        }

        /// <summary>
        /// SaveConnection
        /// </summary>
        /// <returns></returns>
        public bool SaveConnection()
        {
            bool isSuccessful = false;


            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // ID is left out of the insert, since the row gets a new one. PortTo is stored as
                // NULL when it equals Port (for example both "COM3"), and a null LoraPortName is
                // stored as "NoLora".
                int rowsAffected = connectionDB.Execute(@"
INSERT INTO connections
    (ConnectionName, Port, PortTo, Speed, Parity, StopBits, Timeout, MinAddr, MaxAddr, DevicesCount, IsAuto, IsFav, [Timestamp], IsSuccessful, LoraPortName, ConnectionTypeID, ShowInRecents, Preset)
VALUES
    (@ConnectionName, @Port, @PortTo, @Speed, @Parity, @StopBits, @Timeout, @MinAddr, @MaxAddr, @DevicesCount, @IsAuto, @IsFav, @Timestamp, @IsSuccessful, @LoraPortName, @ConnectionTypeID, @ShowInRecents, @DbPreset)
", new
{
    ConnectionName = ConnectionName,
    Port = Port,
    PortTo = string.Equals(Port, PortTo) ? null : PortTo,
    Speed = Speed,
    Parity = Parity,
    StopBits = StopBits,
    Timeout = Timeout,
    MinAddr = MinAddr,
    MaxAddr = MaxAddr,
    DevicesCount = DevicesCount,
    IsAuto = IsAuto,
    IsFav = IsFav,
    Timestamp = Timestamp,
    IsSuccessful = IsSuccessful,
    LoraPortName = LoraPortName == null ? "NoLora" : LoraPortName,
    ConnectionTypeID = ConnectionTypeID,
    ShowInRecents = ShowInRecents,
    DbPreset = GetSerializedDbPreset()
});

                // Takes the highest ID in the table as this row's new ID, queried on the same
                // connection right after the insert.
                ID = connectionDB.Query<int>(@"
select MAX(ID) newId 
FROM connections
").First();

                // True only when exactly one row was inserted. A database error propagates as an
                // exception rather than giving false.
                isSuccessful = rowsAffected == 1;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Get configuration connection by configuration id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static Connection GetConnection(int id)
        {
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                List<Connection> connectionList = connectionDB.Query<Connection>(@"
SELECT ID, ConnectionName, Port, PortTo, Speed, Parity, StopBits, Timeout, MinAddr, MaxAddr, DevicesCount, IsAuto, IsFav, [Timestamp], IsSuccessful, LoraPortName, ConnectionTypeID, ShowInRecents, Preset as DbPreset
FROM connections
WHERE ID = @ID
", new
{
    ID = id
}).ToList();

                // Returns null unless exactly one row has this ID.
                if (connectionList.Count == 1)
                {
                    return connectionList[0];
                }
            }

            return null;
        }

        public static List<Connection> GetRecentConnections(bool filterShowInRecents, bool orderAsc, int limit)
        {
            // While the manager's check for rows with a NULL ConnectionTypeID returns true, sleeps
            // 200 ms, at most five times, so the wait is capped near one second before the query
            // runs anyway.
            for(int retries = 5; Manager.Database.GetInstance().ExecuteQuery($"select ConnectionTypeID from connections where ConnectionTypeID is null") && retries > 0; retries--)
            {
                System.Threading.Thread.Sleep(200);
            }
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // The first part keeps rows whose ShowInRecents equals the flag among the first
                // limit IDs in the chosen direction, so fewer than limit rows may come back. The
                // second part adds every favorite, UNION drops duplicate rows, and the last ORDER
                // BY sorts everything by ID descending. Example: with IDs 1 to 10, limit 3,
                // descending, all shown and favorite 2, the result is 10, 9, 8, 2.
                List<Connection> connectionList = connectionDB.Query<Connection>(@"
SELECT ID, ConnectionName, Port, PortTo, Speed, Parity, StopBits, Timeout, MinAddr, MaxAddr, DevicesCount, IsAuto, IsFav, [Timestamp], IsSuccessful, LoraPortName, ConnectionTypeID, ShowInRecents, Preset as DbPreset
FROM connections
WHERE ShowInRecents = @filterShowInRecents 
    AND ID in (
        SELECT ID 
        FROM connections 
        ORDER BY ID " + (orderAsc ? "ASC" : "DESC") + @"
        LIMIT @limit
    )

UNION 

SELECT ID, ConnectionName, Port, PortTo, Speed, Parity, StopBits, Timeout, MinAddr, MaxAddr, DevicesCount, IsAuto, IsFav, [Timestamp], IsSuccessful, LoraPortName, ConnectionTypeID, ShowInRecents, Preset as DbPreset
FROM connections
WHERE IsFav is true
ORDER BY ID desc
", new
{
    filterShowInRecents = filterShowInRecents,
    limit = limit,
}).ToList();

                return connectionList;
            }
        }

        /// <summary>
        /// Delete All Connections
        /// </summary>
        /// <returns></returns>
        public static bool DeleteAllConnections()
        {
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                /*
                 * IT IS NOT POSSIBLE TO DROP A COLUMN IN SQLITE
                 */
                connectionDB.Execute(@"
UPDATE connections
SET ShowInRecents = 0
");
                connectionDB.Execute(@"
DELETE 
FROM connections
");
                isSuccessful = true;
            }

            return isSuccessful;
        }
    }
}
