/*
 * Root object stored as JSON in the document: format and writer versions, the working view id, the
 * component mappings, and values per piping system keyed by the system's UniqueId.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SOLRONIX.Persistence.Models
{
    public sealed class SOLRONIXDocumentData
    {
        /// <summary>
        /// JSON without a version field keeps the initializer value of 1.
        /// </summary>
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("addinVersion")]
        public string? AddinVersion { get; set; }

        [JsonProperty("workingViewUniqueId")]
        public string? WorkingViewUniqueId { get; set; }

        [JsonProperty("mappings")]
        public ElementMappingData Mappings { get; set; } = new ElementMappingData();

        [JsonProperty("spools")]
        public Dictionary<string, Dictionary<string, string>> Spools { get; set; } =
            new Dictionary<string, Dictionary<string, string>>();

        [JsonIgnore]
        internal bool ReadFailed { get; set; }
    }
}
