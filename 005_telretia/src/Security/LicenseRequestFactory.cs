/*
 * Copies the identity fields of one client context into the request objects sent to the server for
 * license checks, trials, release lookups, downloads and bug reports. No method checks the context
 * for null, so callers must pass a non-null context. Values are copied as they stand, except the
 * trial company, the bug message and the OS version.
 */
using System;

namespace telretia.Security
{
    internal static class LicenseRequestFactory
    {
        internal static LicenseRequest CreateLicenseRequest(LicenseClientContext context)
        {
            return new LicenseRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion
            };
        }

        /// <summary>
        /// Sends no license key, because a trial is requested by user and machine; a blank or
        /// whitespace-only company is sent as null rather than as an empty string.
        /// </summary>
        internal static TrialRequest CreateTrialRequest(LicenseClientContext context)
        {
            return new TrialRequest
            {
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                UserEmail = context.UserEmail,
                UserCompany = string.IsNullOrWhiteSpace(context.UserCompany) ? null : context.UserCompany,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion
            };
        }

        /// <summary>
        /// Builds exactly the license-request payload, so any field added to CreateLicenseRequest
        /// also reaches the release lookup.
        /// </summary>
        internal static LicenseRequest CreateLatestReleaseRequest(LicenseClientContext context)
        {
            return CreateLicenseRequest(context);
        }

        /// <summary>
        /// Adds the requested artifact and release variant to the license fields; both pass through
        /// unchecked, null included.
        /// </summary>
        internal static DownloadRequest CreateDownloadRequest(
            LicenseClientContext context,
            string artifact,
            string releaseVariant)
        {
            return new DownloadRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion,
                Artifact = artifact,
                ReleaseVariant = releaseVariant
            };
        }

        /// <summary>
        /// Reads the OS version from the running process when the request is built, and trims the
        /// message while leaving a null message null.
        /// </summary>
        internal static BugReportRequest CreateBugReportRequest(
            LicenseClientContext context,
            string message)
        {
            return new BugReportRequest
            {
                LicenseKey = context.LicenseKey,
                UserIdentifier = context.UserIdentifier,
                UserName = context.UserName,
                UserEmail = context.UserEmail,
                TimezoneId = context.TimezoneId,
                MachineIdentifier = context.MachineIdentifier,
                AppVersion = context.AppVersion,
                OsVersion = Environment.OSVersion.VersionString,
                Message = message?.Trim()
            };
        }
    }
}
