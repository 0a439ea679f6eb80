/*
 * Holds one arc entry read from JSON, pairing an external arc id with a PTV street id, its start
 * node and a Refe value.
 */
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.PtvArcMapping
{
    public class ArcPtv
    {
        [JsonProperty("Id")]
        public long ExternalId { get; set; }

        [JsonProperty("IDNO")]
        public long PtvId { get; set; }

        [JsonProperty("FromNode")]
        public long FromNode { get; set; }

        [JsonProperty("Refe")]
        public int Refe { get; set; }
    }
}
