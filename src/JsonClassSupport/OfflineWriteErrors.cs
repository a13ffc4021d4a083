/*
 * Gives a JSON-mapped offline write error value equality: Equals, == and != compare the same three
 * fields, and GetHashCode combines them so equal records hash alike.
 */
using Newtonsoft.Json;

namespace JALREREN.Electron.Wrapper.JsonClassSupport
{
    public class OfflineWriteErrors
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string value { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string address { get; set; }

        /// <summary>
        /// A uint is never null, so this field is always written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public uint deviceAddress { get; set; }

        /// <summary>
        /// Reads other's fields without a null check, so callers must pass a record.
        /// </summary>
        protected bool Equals(OfflineWriteErrors other)
        {
            return value == other.value && address == other.address && deviceAddress == other.deviceAddress;
        }

        public override int GetHashCode()
        {
            // Weighting the fields 1, 2 and 3 separates swapped value and address strings; with
            // both null and deviceAddress 5 the hash is 15.
            return (value?.GetHashCode() ?? 0) + 2 * (address?.GetHashCode() ?? 0) + 3 * deviceAddress.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // An instance of any subclass also passes this check.
            if ((obj as OfflineWriteErrors) == null)
            {
                return false;
            }

            var other = obj as OfflineWriteErrors;

            return value == other.value && address == other.address && deviceAddress == other.deviceAddress;
        }

        public static bool operator ==(OfflineWriteErrors a, OfflineWriteErrors b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // Casting to object keeps this operator from calling itself.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.value == b.value && a.address == b.address && a.deviceAddress == b.deviceAddress;
        }

        public static bool operator !=(OfflineWriteErrors a, OfflineWriteErrors b)
        {
            return !(a == b);
        }
    }
}
