/*
 * Translates server answers and their string codes into the add-in's license states. It also
 * answers yes/no questions about a failure code: whether to drop the stored bearer token, whether
 * the failure is final, and whether to forget the license key. All comparisons ignore case, and a
 * null or unknown code matches none of the lists.
 */
using System;

namespace telretia.Security
{
    internal static class LicenseStateMapper
    {
        /// <summary>
        /// The Success flag picks the branch; on failure only the code counts, so a failed response
        /// that carries license data is still mapped by its code alone.
        /// </summary>
        internal static LicenseService.LicenseState Map(ServerResponseBase response)
        {
            if (response == null)
            {
                return LicenseService.LicenseState.Unknown;
            }

            if (response.Success)
            {
                return MapSuccess(response);
            }

            return MapFailure(response.Code);
        }

        /// <summary>
        /// Matches codes saying the token or its activation is no longer usable; because comparison
        /// ignores case, "TOKEN_EXPIRED" matches as well.
        /// </summary>
        internal static bool ShouldDeleteBearerToken(string code)
        {
            return IsCode(code, "invalid_token") ||
                   IsCode(code, "token_expired") ||
                   IsCode(code, "activation_not_found") ||
                   IsCode(code, "already_deactivated");
        }

        /// <summary>
        /// The final set holds every code in ShouldResetLicenseKey plus the user and seat codes,
        /// which leave the key in place.
        /// </summary>
        internal static bool IsFinalLicenseFailure(string code)
        {
            return IsCode(code, "license_not_found") ||
                   IsCode(code, "license_inactive") ||
                   IsCode(code, "license_not_started") ||
                   IsCode(code, "license_expired") ||
                   IsCode(code, "user_not_allowed") ||
                   IsCode(code, "user_blocked") ||
                   IsCode(code, "seat_limit_reached") ||
                   IsCode(code, "product_inactive");
        }

        internal static bool IsLicenseInactive(string code)
        {
            return IsCode(code, "license_inactive");
        }

        /// <summary>
        /// Covers the final failures that concern the license or product itself; user_not_allowed,
        /// user_blocked and seat_limit_reached are final but keep the key.
        /// </summary>
        internal static bool ShouldResetLicenseKey(string code)
        {
            return IsCode(code, "license_not_found") ||
                   IsCode(code, "license_inactive") ||
                   IsCode(code, "license_not_started") ||
                   IsCode(code, "license_expired") ||
                   IsCode(code, "product_inactive");
        }

        /// <summary>
        /// Order matters: the deactivation and trial codes are checked first, then a license whose
        /// status is "trial", so a "license_valid" answer for a trial license still maps to Trial.
        /// </summary>
        private static LicenseService.LicenseState MapSuccess(ServerResponseBase response)
        {
            if (IsCode(response.Code, "deactivation_completed"))
            {
                return LicenseService.LicenseState.Inactive;
            }

            if (IsCode(response.Code, "trial_started"))
            {
                return LicenseService.LicenseState.Trial;
            }

            LicenseApiResponse licenseResponse = response as LicenseApiResponse;

            if (licenseResponse?.License != null &&
                string.Equals(
                    licenseResponse.License.Status,
                    "trial",
                    StringComparison.OrdinalIgnoreCase))
            {
                return LicenseService.LicenseState.Trial;
            }

            if (IsCode(response.Code, "license_valid") ||
                IsCode(response.Code, "activation_completed_single") ||
                IsCode(response.Code, "activation_completed_multi"))
            {
                return LicenseService.LicenseState.Valid;
            }

            // A newly created token says nothing about the license, so the state stays Unknown.
            if (IsCode(response.Code, "token_created"))
            {
                return LicenseService.LicenseState.Unknown;
            }

            // Any other successful code counts as Valid.
            return LicenseService.LicenseState.Valid;
        }

        /// <summary>
        /// Several final failures map to Unknown rather than to a state of their own, so a caller
        /// that needs the reason must check the code, for example through IsFinalLicenseFailure.
        /// </summary>
        private static LicenseService.LicenseState MapFailure(string code)
        {
            if (IsCode(code, "license_not_found") ||
                IsCode(code, "license_not_started") ||
                IsCode(code, "activation_not_found"))
            {
                return LicenseService.LicenseState.Unknown;
            }

            if (IsCode(code, "license_inactive") || IsCode(code, "product_inactive"))
            {
                return LicenseService.LicenseState.Inactive;
            }

            if (IsCode(code, "license_expired"))
            {
                return LicenseService.LicenseState.Expired;
            }

            if (IsCode(code, "user_not_allowed") || IsCode(code, "user_blocked"))
            {
                return LicenseService.LicenseState.Unknown;
            }

            if (IsCode(code, "seat_limit_reached"))
            {
                return LicenseService.LicenseState.NoMoreSeats;
            }

            return LicenseService.LicenseState.Unknown;
        }

        /// <summary>
        /// Compares ordinally and ignores case; expected is always a literal here, so a null actual
        /// never matches.
        /// </summary>
        private static bool IsCode(string actual, string expected)
        {
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
