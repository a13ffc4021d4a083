/*
 * Device kind: UWP or unknown, numbered from 1, so zero matches no member.
 */
namespace JALREREN.Electron.Wrapper.UwpBridge.Enumerators
{
    public enum DEVICE_ENUM
    {
        UWP=1,
        UNKNOWN=2
    }
}
