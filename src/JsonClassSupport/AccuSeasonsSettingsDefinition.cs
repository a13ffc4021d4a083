/*
 * Describes a season entry by month and day with schedule and segment strings. It has the same
 * shape as the holiday definition but is a separate type, and unset members stay null and are
 * omitted.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class AccuSeasonsSettingsDefinition
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? month { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? day { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string schedule { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string segmentNumber { get; set; }
    }
}
