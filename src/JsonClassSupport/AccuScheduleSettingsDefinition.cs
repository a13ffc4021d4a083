/*
 * Describes one schedule point as an hour, a minute and a tariff, tagged with schedule and segment
 * numbers. Each member is optional and omitted from serialized JSON when null.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class AccuScheduleSettingsDefinition
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? hour { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? minute { get; set; }

        /// <summary>
        /// Tariff is a nullable integer, while scheduleNumber and segmentNumber below stay strings.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? tariff { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string scheduleNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string segmentNumber { get; set; }

    }
}
