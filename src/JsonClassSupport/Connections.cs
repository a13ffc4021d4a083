/*
 * Subclasses Database.Connection with an empty parameterless constructor and no members of its
 * own.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class Connections : Database.Connection
    {
        public Connections()
        {

        }
    }
}
