/*
 * Body for a signed download request, and the result that PostHmacDownloadAsync builds from the
 * HTTP reply.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal sealed class DownloadRequest
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        /// <summary>
        /// Overwritten with the add-in version when serialized by LicenseApiClient.
        /// </summary>
        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("artifact")]
        public string Artifact { get; set; }

        [JsonProperty("release_variant")]
        public string ReleaseVariant { get; set; }
    }

    /// <summary>
    /// These three fields are JsonIgnore, so they come only from the HTTP response; FilePath is set
    /// only when a file was saved.
    /// </summary>
    internal sealed class FileDownloadResponse : ServerResponseBase
    {
        [JsonIgnore]
        public string FilePath { get; set; }

        [JsonIgnore]
        public string ContentType { get; set; }

        [JsonIgnore]
        public long? ContentLength { get; set; }
    }
}
