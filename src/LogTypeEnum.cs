/*
 * Result categories for log entries: success, error or information.
 */
namespace JALREREN.Electron.Wrapper
{
    public enum LogTypeEnum
    {
        Successful = 10,
        Error = 20,
        Info = 30,
    }
}
