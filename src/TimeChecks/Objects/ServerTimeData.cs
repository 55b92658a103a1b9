/*
 * Holds the server time, which Newtonsoft.Json reads from the JSON field named datetime.
 */
using Newtonsoft.Json;

namespace TALDANIX.Check.Server.TimeChecks.Objects
{
    public class ServerTimeData
    {
        [JsonProperty("datetime")]
        public DateTime DateTime { get; set; }
    }
}
