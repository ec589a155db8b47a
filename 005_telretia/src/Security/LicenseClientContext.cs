/*
 * Holds the license key and the user, machine, timezone and version strings for a licensing
 * client; every string starts empty rather than null.
 */
namespace telretia.Security
{
    internal sealed class LicenseClientContext
    {
        public string LicenseKey { get; set; } = string.Empty;
        /// <summary>
        /// A plain flag set by callers; nothing here ties it to LicenseKey.
        /// </summary>
        public bool HasExplicitLicenseKey { get; set; }
        public string UserIdentifier { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string UserCompany { get; set; } = string.Empty;
        public string MachineIdentifier { get; set; } = string.Empty;
        public string TimezoneId { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
    }
}
