/*
 * Declares two enums in separate namespaces: the status of a connection and the Modbus transport
 * type, each with Unknow as its zero default.
 */
using System.IO.Ports;

using JALREREN.Electron.Wrapper.Manager;
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public enum ConnectionStatusEnum : int
    {
        Unknow = 0,
        Connected = 10,
        Connecting = 20,
        Disconnected = 30,
        Error = 40,
    }
}

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public enum ModbusConnectTypeEnum
    {
        Unknow = 0,
        TCP = 10,
        RTU = 20
    }
}
