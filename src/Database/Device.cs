/*
 * Maps rows of the SQLite devices table to device objects and inserts, loads, updates and deletes
 * them with Dapper, each call opening its own connection to the database file. Loading works in
 * place: the caller sets ID, or passes it to GetDevice, and the matching row's columns are copied
 * onto this instance. GetDevice also joins the device's bridge row and fetches its saved
 * Connection through Connection.GetConnection, while GetOnlyDeviceData reads the device columns
 * alone. The static methods update connection settings by ID and delete devices either by bridge
 * or when they have no connection.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace JALREREN.Electron.Wrapper.Database
{
    public class Device
    {
        public int ID { get; set; } = 0;
        public DeviceTypeIDEnum DeviceTypeID { get; set; } = DeviceTypeIDEnum.Generic_Meter;
        /// <summary>
        /// Null when the device has no bridge. GetDevice left-joins uwpBridges on this value.
        /// </summary>
        public int? BridgeID { get; set; } = null;
        /// <summary>
        /// Null for devices not tied to a saved connection; DeleteTempConnections removes those
        /// rows.
        /// </summary>
        public int? ConnectionID { get; set; } = null;
        public int Address { get; set; } = 0;
        public string Port { get; set; }
        public int Speed { get; set; } = 0;
        public string Parity { get; set; }
        public int? StopBits { get; set; } = null;
        public int Timeout { get; set; } = 0;
        public UwpBridge BridgeDevice { get; set; } = null;
        public Connection Connection { get; set; } = null;

        /// <summary>
        /// InsertDevice
        /// </summary>
        /// <returns></returns>
        public bool InsertDevice()
        {
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Dapper takes the parameter values from this instance's properties of the same
                // names. ID is left out of the insert and then set from MAX(ID), read on the same
                // connection.
                int rowsAffected = connectionDB.Execute(@"
INSERT INTO devices 
    (DeviceTypeID, BridgeID, ConnectionID, Address, Port, Speed, Parity, StopBits, Timeout) 
VALUES 
    (@DeviceTypeID, @BridgeID, @ConnectionID, @Address, @Port, @Speed, @Parity, @StopBits, @Timeout);
", this);

                ID = connectionDB.Query<int>(@"
select MAX(ID) newId 
FROM devices
").First();

                isSuccessful = rowsAffected == 1;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Get Device by ID
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public bool GetDevice(int deviceID)
        {
            ID = deviceID;
            return GetDevice();
        }

        /// <summary>
        /// GetOnlyDeviceData
        /// </summary>
        /// <returns></returns>
        public bool GetOnlyDeviceData()
        {
            // Reads only the devices columns for the current ID. BridgeDevice keeps its existing
            // object, with only its ID reset to BridgeID or 0, and Connection is left unchanged.
            // Returns false, changing nothing, unless exactly one row matches.
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                List<Device> resultList = connectionDB.Query<Device>(@"
SELECT ID, DeviceTypeID, BridgeID, ConnectionID, Address, Port, Speed, Parity, StopBits, Timeout
FROM devices
WHERE ID = @ID
", new
{
    ID = ID
}).ToList();

                if (resultList.Count == 1)
                {
                    ID = resultList[0].ID;
                    DeviceTypeID = resultList[0].DeviceTypeID;
                    BridgeID = resultList[0].BridgeID;
                    ConnectionID = resultList[0].ConnectionID;
                    Address = resultList[0].Address;
                    Port = resultList[0].Port;
                    Speed = resultList[0].Speed;
                    Parity = resultList[0].Parity;
                    StopBits = resultList[0].StopBits;
                    Timeout = resultList[0].Timeout;
                    if(BridgeDevice != null)
                    {
                        BridgeDevice.ID = BridgeID ?? default(int);
                    }

                    isSuccessful = true;
                }
            }
            return isSuccessful;
        }

        /// <summary>
        /// GetDevice
        /// </summary>
        /// <returns></returns>
        public bool GetDevice()
        {
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Dapper splits each row at the UwpBridge_ID column. Columns before it fill the
                // Device, those from it onward fill the UwpBridge, and the lambda attaches the
                // bridge to the device. The alias keeps the bridge's ID apart from devices.ID in
                // the column list.
                List<Device> resultList = connectionDB.Query<Device, UwpBridge, Device>(@"
SELECT 
    devices.ID, DeviceTypeID, BridgeID, ConnectionID, Address, Port, Speed, Parity, StopBits, Timeout,
    uwpBridges.ID as UwpBridge_ID, uwpBridges.Name, uwpBridges.MacAddress, uwpBridges.IpAddress, uwpBridges.Firmware, uwpBridges.Family, uwpBridges.IsDhcp 
FROM devices
    left join uwpBridges on devices.BridgeID = uwpBridges.ID
WHERE devices.ID = @ID
", (devices, uwpBridges) =>
{
    devices.BridgeDevice = uwpBridges;
    return devices;
}, new
{
    ID = ID
}, splitOn: "UwpBridge_ID").ToList();

                if (resultList.Count == 1)
                {
                    ID = resultList[0].ID;
                    DeviceTypeID = resultList[0].DeviceTypeID;
                    BridgeID = resultList[0].BridgeID;
                    ConnectionID = resultList[0].ConnectionID;
                    Address = resultList[0].Address;
                    Port = resultList[0].Port;
                    Speed = resultList[0].Speed;
                    Parity = resultList[0].Parity;
                    StopBits = resultList[0].StopBits;
                    Timeout = resultList[0].Timeout;
                    BridgeDevice = resultList[0].BridgeDevice;
                    // Forces the bridge ID to match the device's BridgeID, or 0 when there is
                    // none. A device without a bridge row has no bridge object.
                    if (BridgeDevice != null)
                    {
                        BridgeDevice.ID = BridgeID ?? default(int);
                    }

                    // Loads the linked connection with a separate query. It becomes null if that
                    // connection row is gone, and a device without a link keeps whatever
                    // Connection it already had.
                    if(ConnectionID != null)
                    {
                        Connection = Database.Connection.GetConnection(ConnectionID ?? 0);
                    }

                    isSuccessful = true;
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// UpdateDeviceConnectionParameters
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public static bool UpdateDeviceConnectionParameters(Device device)
        {
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Writes only the address and serial settings of the row with device.ID, leaving
                // device type, bridge and connection links as they are. Returns true once the
                // statement ran, even if no row has that ID.
                connectionDB.Execute(@"
UPDATE devices 
    SET
        Address = @Address, 
        Port = @Port, 
        Speed = @Speed, 
        Parity = @Parity, 
        StopBits = @StopBits, 
        Timeout = @Timeout 
    WHERE
        ID = @ID;
", device);

                isSuccessful = true;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Delete By Bridge Connection (only used on bridges that have port different of NoInitilized)
        /// </summary>
        /// <param name="bridgeId"></param>
        /// <returns></returns>
        public static bool DeleteByBridgeConnection(int bridgeId)
        {
            bool isSuccessful = false;
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Returns true once the delete ran, whatever the number of the bridge's devices.
                isSuccessful = connectionDB.Execute(@"
DELETE FROM devices
WHERE BridgeID = @BridgeID;
", new { BridgeID = bridgeId }) >= 0;
            }

            return isSuccessful;
        }

        /// <summary>
        /// DeleteTempConnections
        /// </summary>
        /// <returns></returns>
        public static bool DeleteTempConnections()
        {
            bool isSuccessful = false;

            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Removes devices not tied to a saved connection; the result is true once the
                // delete ran, however many rows went.
                isSuccessful = connectionDB.Execute(@"
DELETE FROM devices
WHERE ConnectionID is null;
") >= 0;
            }

            return isSuccessful;
        }
    }
}
