/*
 * Bug report fields serialized to snake_case JSON, including the operating system version and a
 * free-text message.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal sealed class BugReportRequest
    {
        [JsonProperty("license_key")]
        public string LicenseKey { get; set; }

        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("user_email")]
        public string UserEmail { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        /// <summary>
        /// Replaced by the add-in version when serialized by LicenseApiClient.
        /// </summary>
        [JsonProperty("app_version")]
        public string AppVersion { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        /// <summary>
        /// The report's own "message" field, separate from the Message a server reply carries.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
