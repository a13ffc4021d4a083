/*
 * Holds a driver path to open, and a save request with a path, a save type, and both text and byte
 * array content fields.
 */
using System;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class OpenFilePath
    {
        public string driverPath { get; set; }
    }

    public class SaveFile
    {
        public String Path { get; set; }
        public SaveTypeEnum SaveType { get; set; }
        public String Content { get; set; }
        public Byte[] ContentByteArray { get; set; }
    }
}
