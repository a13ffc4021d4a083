/*
 * Models a tariff table for a device: the Modbus address strings for its parts, default and
 * holiday tariffs, day types, period definitions, nested holiday and day lists, and descriptive
 * limits such as counts per year and per day. The constructor creates every collection and child
 * object except holidaysPrefestives, so a fresh instance can be filled without null checks before
 * it is serialized.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class TariffsLoad
    {
        public TariffsLoad()
        {
            modbusAddresses = new ModbusAddresses();
            daysType = new DaysType();
            periods = new List<PeriodDefinition>();
            // Seeding one empty group gives holidays[0] to code that builds an instance by hand,
            // so such an instance serializes with one group even if nothing is added.
            holidays = new List<List<PeriodDefinition>>();
            holidays.Add(new List<PeriodDefinition>());
            // periods and days start empty, so Newtonsoft's default reuse appends JSON items to
            // nothing and the result matches the payload. days nests three list levels of
            // PeriodDefinition.
            days = new List<List<List<PeriodDefinition>>>();
        }

        public ModbusAddresses modbusAddresses { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_id { get; set; }
        /// <summary>
        /// device_address has no attribute and is always written. The other plain ints are never
        /// null either, so the ignore setting never drops them and 0 is written when unset.
        /// </summary>
        public int device_address { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string device_endianness { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int firmwareVersion { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int firmwareRevision { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int defaultTariff { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int holidayTariff { get; set; }

        /// <summary>
        /// Typed as object, week takes whatever JSON shape arrives, held by Newtonsoft as token
        /// objects such as JObject or JArray, and is written back as given.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object week { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DaysType daysType { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? holidaysStartYear { get; set; }
        /// <summary>
        /// holidaysTariff is a string, separate from the int holidayTariff above; the two are set
        /// and serialized independently.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidaysTariff { get; set; }
        // A payload's holidays replace the starting empty group instead of following it.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<List<PeriodDefinition>> holidays { get; set; }
        /// <summary>
        /// holidaysPrefestives is not created by the constructor, so it stays null, and absent from
        /// output, unless the payload or a caller sets it.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<int> holidaysPrefestives { get; set; }
        public List<PeriodDefinition> periods { get; set; }
        public List<List<List<PeriodDefinition>>> days { get; set; }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string region { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? holidaysPerYear { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? holidaysYearsCount { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? tariffsTypesCount { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? tariffsPerDay { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? periodsCount { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tableOrder { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string onlyWorking { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidayOrder { get; set; }
    }

    /// <summary>
    /// Each address is kept as a string and omitted from JSON when null.
    /// </summary>
    public class ModbusAddresses
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string periods { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string tariffs { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidays { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string defaultTariff { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidayTariff { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string firmwareVersion { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string firmwareRevision { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string holidaysStartYear { get; set; }
    }

    public class DaysType
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string working { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string prefestive { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string festive { get; set; }
    }

    /// <summary>
    /// All four members are nullable and dropped when null, so a period with only start and end
    /// serializes as just those two keys.
    /// </summary>
    public class PeriodDefinition
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? start { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? end { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? year { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? rateId { get; set; }
    }

    /// <summary>
    /// Wraps a single untyped week value in the same way as TariffsLoad.week.
    /// </summary>
    public class WeekObj
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object week { get; set; }
    }
}
