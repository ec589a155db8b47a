/*
 * Reply shapes for license calls: a base with optional license and trial sections, two subtypes
 * that add a token, and the nested types. Fields absent from a reply stay null, false or zero.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace telretia.Security
{
    internal class LicenseApiResponse : ServerResponseBase
    {
        [JsonProperty("license")]
        public LicenseDto License { get; set; }

        [JsonProperty("trial")]
        public TrialDto Trial { get; set; }
    }

    /// <summary>
    /// Same shape as TokenResponse; both add the token section.
    /// </summary>
    internal sealed class ActivationResponse : LicenseApiResponse
    {
        [JsonProperty("token")]
        public TokenDto Token { get; set; }
    }

    internal sealed class TokenResponse : LicenseApiResponse
    {
        [JsonProperty("token")]
        public TokenDto Token { get; set; }
    }

    internal sealed class TokenDto
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// Kept as the raw string from the server; nothing here parses it as a date.
        /// </summary>
        [JsonProperty("token_expires_at")]
        public string TokenExpiresAt { get; set; }
    }

    internal sealed class LicenseDto
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("expires_on")]
        public string ExpiresOn { get; set; }

        /// <summary>
        /// Nullable, so a missing seat count stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("max_seats")]
        public int? MaxSeats { get; set; }

        [JsonProperty("used_seats")]
        public int? UsedSeats { get; set; }

        [JsonProperty("seat_users")]
        public List<string> SeatUsers { get; set; }

        /// <summary>
        /// Read through FeatureDictionaryJsonConverter instead of the default dictionary handling.
        /// </summary>
        [JsonProperty("features")]
        [JsonConverter(typeof(FeatureDictionaryJsonConverter))]
        public Dictionary<string, bool> Features { get; set; }
    }

    internal sealed class TrialDto
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("trial_days")]
        public int TrialDays { get; set; }
    }
}
