/*
 * Stop outcome codes, with ERR_BRIDGE_UNTERMINATED (5) as a failure of its own.
 */
namespace JALREREN.Electron.Wrapper.UwpBridge.Enumerators
{
    public enum STOP_STATUS
    {
        OK=1,
        ERR_BAD_REQ=2,
        ERR_INVALID_PWD=3,
        ERR_BRIDGE_UNAVAILABLE=4,
        ERR_BRIDGE_UNTERMINATED=5,
        ERR_UNKNOWN=6
    }
}
