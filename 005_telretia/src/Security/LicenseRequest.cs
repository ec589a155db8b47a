/*
 * Request body for license calls, mapping each property to a snake_case JSON field.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal sealed class LicenseRequest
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
        /// When sent through LicenseApiClient, this field is replaced by the add-in version during
        /// serialization.
        /// </summary>
        [JsonProperty("app_version")]
        public string AppVersion { get; set; }
    }
}
