/*
 * Outcomes of creating a connection, valued as HTTP status codes, for example Unauthorized as 401.
 */
using Newtonsoft.Json;


namespace JALREREN.Electron.Wrapper.ModbusConnection
{
    public enum CreateConnectionState
    {
        OK = 200,
        Error = 500,
        Unauthorized = 401,
        Unavailable = 503,
        BridgeBusy = 409,
        BridgeTunnelError = 502,
    }
}
