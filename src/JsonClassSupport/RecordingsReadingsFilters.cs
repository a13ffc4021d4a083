/*
 * Filter holding one variable id; an absent id reads as 0.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class RecordingsReadingsFilters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int variableId { get; set; }
    }
}
