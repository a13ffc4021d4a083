/*
 * Declares no members beyond an empty parameterless constructor.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class Recordings
    {
        public Recordings()
        {

        }
    }
}
