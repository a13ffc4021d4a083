/*
 * Carries one holiday entry as a month and day with schedule and segment strings. Every member is
 * optional: the ints are nullable, and any member left null is omitted from written JSON.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class AccuHolidaySettingsDefinition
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
