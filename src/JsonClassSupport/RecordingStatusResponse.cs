/*
 * Reports recording progress as two time strings and a stop flag. The times are dropped from JSON
 * when null, while HasToStopRecording, being a bool, is always written.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class RecordingStatusResponse
    {

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PassRecordingTime { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EndRecordingTime { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool HasToStopRecording { get; set; }
    }
}
