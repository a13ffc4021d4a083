/*
 * Holds the settings for one recorded Modbus variable as public fields, which the constructor
 * fills with defaults before callers change them.
 */
namespace JALREREN.Electron.Wrapper.Manager
{
    public class ModbusRecordingVariable
    {
        public int device_address;

        public Constants.Endianness endianness;

        public int register_address;

        public int registers_count;

        public string format;

        public int variableID;

        public int scaleFactor;

        public int readingsCount;

        public int interval;

        public int lastReading;

        public string measureUnit;

        public string sql;

        public ModbusRecordingVariable()
        {
            device_address = 0;
            endianness = Constants.Endianness.ENDIANNESS_DONTCARE;
            register_address = 0;
            registers_count = 0;
            format = "INT";
            variableID = 0;
            scaleFactor = 1;
            readingsCount = 0;
            // Defaults are an INT format, a scale factor of 1 (no scaling), endianness left as
            // don't-care and an interval of 5.
            interval = 5;
            lastReading = 0;
            measureUnit = string.Empty;
            // Holds only the insert prefix up to VALUES, so value tuples must be appended before
            // it can run; OR IGNORE drops rows that break a uniqueness constraint.
            sql = "INSERT OR IGNORE INTO readings(VariableID,Timestamp,Value)VALUES";
        }
    }
}
