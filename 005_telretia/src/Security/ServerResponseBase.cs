/*
 * Fields common to every server reply.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal class ServerResponseBase
    {
        /// <summary>
        /// Never read from JSON; LicenseApiClient sets it from the HTTP status after parsing.
        /// </summary>
        [JsonIgnore]
        public int HttpStatusCode { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
