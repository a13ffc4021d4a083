/*
 * Filters for listing recent connections. Being bool and int members, they are always serialized,
 * and a missing Limit reads as 0.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class RecentConnectionsFilters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool ShowInRecents { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool OrderAsc { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int Limit { get; set; }
    }
}
