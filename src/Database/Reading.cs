/*
 * Holds one stored value of a variable at a timestamp, and loads all readings of a given variable
 * from the SQLite readings table, newest first.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace JALREREN.Electron.Wrapper.Database
{
    public class Reading
    {
        public int VariableID { get; set; } = 0;
        public int Timestamp { get; set; } = 0;
        public double Value { get; set; } = 0;

        public static List<Reading> GetReadings(int variableId)
        {
            using (SQLiteConnection connectionDB = new SQLiteConnection($"Data Source={Constants.SQLiteFullPath};Version=3"))
            {
                // Gives an empty list when the variable has no readings.
                return connectionDB.Query<Reading>(@"
SELECT VariableID, Timestamp, Value 
FROM readings 
WHERE VariableID = @vId
ORDER BY Timestamp DESC;
", new
    {
        vId = variableId
    }).ToList();
            }
        }
    }
}
