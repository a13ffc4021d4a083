/*
 * Groups eleven string settings for JSON exchange: schedule, segment, tariff, holidays, season and
 * periods numbers, two weekend fields, and schedules, periods and holidays. Every member is a
 * string with null handling set to ignore. Anything absent from the input stays null and is
 * dropped again on output.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class AccuModbusAddresses
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string scheduleNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string segmentNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tariffNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidaysNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string seasonNumber { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string periodsNumber { get; set; }


        /// <summary>
        /// The six members above end in Number and the five from here on do not. All of them are
        /// plain strings, and this class does not parse them.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string weekendSettings { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string weekendSchedule { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string schedules { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string periods { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidays { get; set; }
    }
}
