/*
 * Base of every log entry, holding the logged object's description and, when it was excluded, the
 * reason.
 */
using Newtonsoft.Json;

namespace Civil3D_IFC.Common.Log
{
    public abstract class LogBaseClass
    {
        [JsonProperty(Order = 0)]
        public string Object { get; set; }

        [JsonProperty(Order = 0)]
        public string ExcludedBy { get; set; }

        internal void SetExcludedByConfig()
        {
            ExcludedBy = "Configuration Setting";
        }

        internal void SetExcludedByMapping(string source)
        {
            // A null or empty source gives just "Mapping", while source "map.json" gives "Mapping
            // map.json".
            ExcludedBy = @"Mapping" + (string.IsNullOrEmpty(source) ? "" : @" " + source);
        }
    }
}
