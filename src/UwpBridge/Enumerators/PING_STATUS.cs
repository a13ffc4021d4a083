/*
 * Ping outcome codes; no member has the value 5, so ERR_UNKNOWN is 6.
 */
namespace JALREREN.Electron.Wrapper.UwpBridge.Enumerators
{
    public enum PING_STATUS
    {
        OK=1,
        ERR_BAD_REQ=2,
        ERR_INVALID_PWD=3,
        ERR_BRIDGE_UNAVAILABLE=4,
        ERR_UNKNOWN=6
    }
}
