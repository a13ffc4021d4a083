using System;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Dapper;

namespace JALREREN.Electron.Wrapper.Manager
{
    /// <summary>
    /// The SQLite file at Constants.SQLiteFullPath, made with its schema on first use.
    /// </summary>
    public class Database
    {
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS connections (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, ConnectionName TEXT, Port TEXT, PortTo TEXT, Speed INTEGER, Parity TEXT,
    StopBits INTEGER, Timeout INTEGER, MinAddr INTEGER, MaxAddr INTEGER, DevicesCount INTEGER, IsAuto INTEGER,
    IsFav INTEGER, [Timestamp] REAL, IsSuccessful INTEGER, LoraPortName TEXT, ConnectionTypeID INTEGER,
    ShowInRecents INTEGER, Preset TEXT);
CREATE TABLE IF NOT EXISTS uwpBridges (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, MacAddress TEXT, IpAddress TEXT, Firmware TEXT, Family TEXT,
    IsDhcp INTEGER);
CREATE TABLE IF NOT EXISTS devices (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, DeviceTypeID INTEGER, BridgeID INTEGER, ConnectionID INTEGER,
    Address INTEGER, Port TEXT, Speed INTEGER, Parity TEXT, StopBits INTEGER, Timeout INTEGER);
CREATE TABLE IF NOT EXISTS offlineConfigurations (
    ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Devices TEXT, DevicesOrder TEXT, Speed INTEGER, Parity TEXT,
    StopBits INTEGER, Timeout INTEGER, Configuration TEXT, Port TEXT);
CREATE TABLE IF NOT EXISTS readings (
    VariableID INTEGER, [Timestamp] INTEGER, Value REAL, PRIMARY KEY (VariableID, [Timestamp]));
";

        private static Database instance;
        private readonly string path;

        private Database(string path)
        {
            this.path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={path};Version=3"))
            {
                connectionDB.Execute(Schema);
            }
            // A property whose [Column(Storage)] names a column is filled from that column too.
            SqlMapper.SetTypeMap(typeof(Wrapper.Database.UwpBridge), new CustomPropertyTypeMap(typeof(Wrapper.Database.UwpBridge), (type, column) =>
                type.GetProperties().FirstOrDefault(p => string.Equals(p.Name, column, StringComparison.OrdinalIgnoreCase)
                    || p.GetCustomAttributes(typeof(ColumnAttribute), true).Cast<ColumnAttribute>().Any(c => string.Equals(c.Storage, column, StringComparison.OrdinalIgnoreCase)))));
        }

        public static Database GetInstance()
        {
            if (instance == null || instance.path != Constants.SQLiteFullPath)
            {
                instance = new Database(Constants.SQLiteFullPath);
            }
            return instance;
        }

        /// <summary>
        /// True when the query returns a row.
        /// </summary>
        public bool ExecuteQuery(string sql)
        {
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={path};Version=3"))
            {
                return connectionDB.Query(sql).Any();
            }
        }
    }
}
