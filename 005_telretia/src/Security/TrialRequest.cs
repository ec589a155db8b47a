/*
 * Request body for trial calls; unlike a license request it has no license key and adds email and
 * company.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal sealed class TrialRequest
    {
        [JsonProperty("user_identifier")]
        public string UserIdentifier { get; set; }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("timezone_id")]
        public string TimezoneId { get; set; }

        [JsonProperty("user_email")]
        public string UserEmail { get; set; }

        /// <summary>
        /// Left out of the JSON when null; the client's shared settings already omit every null
        /// property.
        /// </summary>
        [JsonProperty("user_company", NullValueHandling = NullValueHandling.Ignore)]
        public string UserCompany { get; set; }

        [JsonProperty("machine_identifier")]
        public string MachineIdentifier { get; set; }

        [JsonProperty("app_version")]
        public string AppVersion { get; set; }
    }
}
