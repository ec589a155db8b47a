/*
 * Holds component mappings at three levels, keyed by the UniqueId of a family, a type or a single
 * element. Each value maps names to values, and lookups prefer element over type over family.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SOLRONIX.Persistence.Models
{
    public sealed class ElementMappingData
    {
        [JsonProperty("families")]
        public Dictionary<string, Dictionary<string, string>> Families { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();

        [JsonProperty("types")]
        public Dictionary<string, Dictionary<string, string>> Types { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();

        [JsonProperty("elements")]
        public Dictionary<string, Dictionary<string, string>> Elements { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();
    }
}
