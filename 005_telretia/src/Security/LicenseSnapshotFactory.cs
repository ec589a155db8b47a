/*
 * Builds the license snapshot the add-in keeps, either from a server answer or from local state
 * alone. CreateFromResponse first makes the local snapshot with the state chosen by
 * LicenseStateMapper, then overlays status, token, license and trial data only where the response
 * carries them. Missing strings become empty strings and missing lists or maps become empty
 * collections, so readers of the snapshot need not check for null.
 */
using System;
using System.Collections.Generic;

namespace telretia.Security
{
    internal static class LicenseSnapshotFactory
    {
        /// <summary>
        /// accessToken is the token already held locally; it stays in the snapshot unless the
        /// response itself delivers a new one.
        /// </summary>
        internal static LicenseService.LicenseSnapshot CreateFromResponse(
            LicenseClientContext context,
            ServerResponseBase response,
            string accessToken)
        {
            LicenseService.LicenseSnapshot snapshot =
                CreateLocalOnlySnapshot(
                    context,
                    LicenseStateMapper.Map(response),
                    response?.Message);

            // A null response still yields a snapshot with state Unknown from the mapper and an
            // empty message, keeping the identity fields from the context.
            if (response == null)
            {
                return snapshot;
            }

            snapshot.HttpStatusCode = response.HttpStatusCode;
            snapshot.ServerCode = response.Code ?? string.Empty;
            snapshot.ServerMessage = response.Message ?? string.Empty;

            // ApplyLicense and ApplyTrial receive the response cast to LicenseApiResponse, which
            // is null for other response types, so both return without changes for them.
            ApplyToken(snapshot, response, accessToken);
            ApplyLicense(snapshot, response as LicenseApiResponse);
            ApplyTrial(snapshot, response as LicenseApiResponse);

            return snapshot;
        }

        /// <summary>
        /// The context may be null; every string field then falls back to empty, so a snapshot can
        /// be made before any context exists.
        /// </summary>
        internal static LicenseService.LicenseSnapshot CreateLocalOnlySnapshot(
            LicenseClientContext context,
            LicenseService.LicenseState state,
            string message)
        {
            return new LicenseService.LicenseSnapshot
            {
                LicenseKey = context?.LicenseKey ?? string.Empty,
                UserIdentifier = context?.UserIdentifier ?? string.Empty,
                UserName = context?.UserName ?? string.Empty,
                MachineIdentifier = context?.MachineIdentifier ?? string.Empty,
                Status = state,
                ServerMessage = message ?? string.Empty
            };
        }

        private static void ApplyToken(
            LicenseService.LicenseSnapshot snapshot,
            ServerResponseBase response,
            string accessToken)
        {
            // Sets the passed token first so that a response without a token object keeps it; a
            // token object from either response type replaces it, with an empty string if its
            // AccessToken is null.
            snapshot.AccessToken = accessToken ?? string.Empty;
            ActivationResponse activationResponse = response as ActivationResponse;

            // Checks the activation token first and returns, so the TokenResponse branch runs only
            // when there is no activation token.
            if (activationResponse?.Token != null)
            {
                snapshot.AccessToken = activationResponse.Token.AccessToken ?? string.Empty;
                snapshot.TokenExpiresAt = activationResponse.Token.TokenExpiresAt ?? string.Empty;
                return;
            }

            TokenResponse tokenResponse = response as TokenResponse;

            if (tokenResponse?.Token != null)
            {
                snapshot.AccessToken = tokenResponse.Token.AccessToken ?? string.Empty;
                snapshot.TokenExpiresAt = tokenResponse.Token.TokenExpiresAt ?? string.Empty;
            }
        }

        private static void ApplyLicense(
            LicenseService.LicenseSnapshot snapshot,
            LicenseApiResponse response)
        {
            if (response?.License == null)
            {
                return;
            }

            LicenseDto dto = response.License;
            // Keeps the key from the context when the server sends a blank key, so a partial
            // answer does not wipe it.
            snapshot.LicenseKey = string.IsNullOrWhiteSpace(dto.Key)
                ? snapshot.LicenseKey
                : dto.Key;
            snapshot.LicenseType = dto.Type ?? string.Empty;
            snapshot.LicenseStatus = dto.Status ?? string.Empty;
            snapshot.ExpiresOn = dto.ExpiresOn ?? string.Empty;
            // Seat counts the server leaves out are read as 0.
            snapshot.MaxSeats = dto.MaxSeats.GetValueOrDefault();
            snapshot.UsedSeats = dto.UsedSeats.GetValueOrDefault();
            snapshot.SeatUsers = dto.SeatUsers ?? new List<string>();
            snapshot.Features = dto.Features ?? new Dictionary<string, bool>();
        }

        private static void ApplyTrial(
            LicenseService.LicenseSnapshot snapshot,
            LicenseApiResponse response)
        {
            if (response?.Trial == null)
            {
                return;
            }

            // Copies TrialDays as it stands, with no default.
            snapshot.TrialAvailable = response.Trial.Available;
            snapshot.TrialReason = response.Trial.Reason ?? string.Empty;
            snapshot.TrialDays = response.Trial.TrialDays;
        }
    }
}
