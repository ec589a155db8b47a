/*
 * Reply for the latest-release query: overall latest and mandatory versions with their changelogs,
 * plus separate sections for the installer and the patch.
 */
using Newtonsoft.Json;

namespace telretia.Security
{
    internal sealed class LatestReleaseResponse : ServerResponseBase
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("latest_mandatory_version")]
        public string LatestMandatoryVersion { get; set; }

        [JsonProperty("changelog")]
        public string Changelog { get; set; }

        [JsonProperty("latest_mandatory_changelog")]
        public string LatestMandatoryChangelog { get; set; }

        [JsonProperty("installer")]
        public ReleaseArtifactDto Installer { get; set; }

        /// <summary>
        /// Null when the reply has no patch section.
        /// </summary>
        [JsonProperty("patch")]
        public ReleaseArtifactDto Patch { get; set; }
    }

    /// <summary>
    /// Holds version strings and two availability flags for one artifact; missing flags parse as
    /// false.
    /// </summary>
    internal sealed class ReleaseArtifactDto
    {
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }

        [JsonProperty("latest_mandatory_version")]
        public string LatestMandatoryVersion { get; set; }

        [JsonProperty("latest_available")]
        public bool LatestAvailable { get; set; }

        [JsonProperty("latest_mandatory_available")]
        public bool LatestMandatoryAvailable { get; set; }
    }
}
