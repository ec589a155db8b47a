/*
 * Keeps the add-in's license state and installer updates in one static service. License calls
 * (update, activate, trial, release) each enter a runtime operation and build a client context
 * from the explicit key, the stored key or the Revit login ID. They call the shared
 * LicenseApiClient and pass the resulting snapshot through ApplySnapshot, which swaps the shared
 * snapshot, mirrors its active flag and refreshes the ribbon when activity or features change.
 * Installer update checks run at startup (mandatory releases only, skippable) or on demand.
 * Startup results are parked in pending fields for HandleInstallerUpdateOnIdling to prompt later,
 * and a confirmed download launches the installer. EnsureApiClient must run before any API call
 * because it creates the shared client.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using telretia.UI.Ribbon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace telretia.Security
{
    /// <summary>
    /// All state is static and shared by every caller. Four locks split it: _startupUpdateLock,
    /// _installerUpdateUiLock, _stateLock and _activeLock. Each guards a different group of fields,
    /// so holding one does not protect the fields of another.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Passed to CreateDownloadRequest as the artifact kind, together with the release variant
        /// below, to ask for the newest installer package.
        /// </summary>
        private const string UPDATE_ARTIFACT_INSTALLER = "installer";
        private const string UPDATE_RELEASE_VARIANT_LATEST = "latest";
        private const int DEFAULT_TIMEOUT_SECONDS = 5;
        /// <summary>
        /// Per-request timeout for the latest-release lookup, used by both the startup and the
        /// manual check instead of the client's 5-second default from s_httpTimeout.
        /// </summary>
        private const int STARTUP_TIMEOUT_SECONDS = 15;
        /// <summary>
        /// Inserted for every &lt;li&gt; tag and also concatenated unescaped into a regex lookahead
        /// in ConvertChangelogToText, so any replacement value must stay free of regex
        /// metacharacters.
        /// </summary>
        private const string ListBulletPrefix = "• ";
        /// <summary>
        /// Guards _startupUpdateCheckStarted and the switch of _installerUpdatesShuttingDown to
        /// true. It is also held while the installer process is started, so a launch and a shutdown
        /// cannot interleave.
        /// </summary>
        private static readonly object _startupUpdateLock = new object();
        /// <summary>
        /// Guards the pending update info, the pending download failure, the prompt-active flag and
        /// the manual-check flag. The idling handler and the manual check read and claim these
        /// together.
        /// </summary>
        private static readonly object _installerUpdateUiLock = new object();
        private static bool _startupUpdateCheckStarted;
        /// <summary>
        /// Volatile so that reads outside the locks, as in the catch blocks of the download paths,
        /// see a shutdown set by another thread.
        /// </summary>
        private static volatile bool _installerUpdatesShuttingDown;
        /// <summary>
        /// Single cancellation source for all installer update work. ShutdownInstallerUpdates
        /// cancels it and StartRuntime replaces it with a fresh one.
        /// </summary>
        private static CancellationTokenSource _installerUpdateCancellation = new CancellationTokenSource();
        /// <summary>
        /// Default HTTP timeout handed to LicenseApiClient when it is first created. Calls that
        /// pass their own requestTimeout override it.
        /// </summary>
        private static readonly TimeSpan s_httpTimeout = TimeSpan.FromSeconds(5);
        private static bool _manualUpdateCheckInProgress;
        private static bool _isActive;
        /// <summary>
        /// Cached bearer token. LoadStoredBearerToken fills it only when it is empty, and
        /// SaveBearerToken and DeleteBearerToken keep it in step with the secret store.
        /// </summary>
        private static string _bearerToken;
        /// <summary>
        /// Created lazily by EnsureApiClient, disposed and cleared by StopRuntime, and recreated on
        /// the next EnsureApiClient call.
        /// </summary>
        private static LicenseApiClient _apiClient;
        /// <summary>
        /// Shared by activation and trial requests, so only one of the two talks to the server at a
        /// time. The later caller gets an Unknown local snapshot instead.
        /// </summary>
        private static volatile bool _activationInProgress;
        private static volatile bool _deactivationInProgress;
        /// <summary>
        /// Written by the startup check and taken by HandleInstallerUpdateOnIdling, which clears it
        /// as it shows the prompt.
        /// </summary>
        private static InstallerUpdateInfo _pendingInstallerUpdateInfo;
        /// <summary>
        /// True while HandleInstallerUpdateOnIdling is showing a prompt. This blocks a manual check
        /// and any nested idling pass until the prompt closes.
        /// </summary>
        private static bool _installerUpdatePromptActive;
        /// <summary>
        /// Failure from a background download, kept here until the next idling pass can show it.
        /// </summary>
        private static FileDownloadResponse _pendingInstallerDownloadFailedResponse;

        /// <summary>
        /// Resets the per-runtime installer state so a new runtime can run the startup update check
        /// and initial snapshot creation again. The old cancellation source is disposed and a new,
        /// uncancelled one takes its place.
        /// </summary>
        internal static void StartRuntime()
        {
            _installerUpdateCancellation.Dispose();
            _installerUpdateCancellation = new CancellationTokenSource();
            _installerUpdatesShuttingDown = false;

            _startupUpdateCheckStarted = false;
            _initialSnapshotCreationStarted = false;
        }

        #region Lifecycle

        /// <summary>
        /// Only the API client is released here. The next EnsureApiClient builds a new one with
        /// freshly loaded credentials.
        /// </summary>
        internal static void StopRuntime()
        {
            _apiClient?.Dispose();
            _apiClient = null;
        }

        #endregion

        #region Installer update status

        /// <summary>
        /// Does nothing when the setting is off or cannot be read. Under the startup lock it lets
        /// the check start at most once per runtime and never after shutdown has begun. The check
        /// task is handed to TelretiaRuntime.Track and not awaited, so this returns at once.
        /// </summary>
        public static void StartInstallerUpdateCheckOnStartup(CancellationToken ct = default)
        {
            if (!IsStartupUpdateCheckEnabled())
            {
                return;
            }

            lock (_startupUpdateLock)
            {
                if (_installerUpdatesShuttingDown || _startupUpdateCheckStarted)
                {
                    return;
                }

                _startupUpdateCheckStarted = true;
            }

            TelretiaRuntime.Track(CheckInstallerUpdateOnStartupAsync(ct));
        }

        /// <summary>
        /// Linking the caller's token with the shared installer token lets either a caller
        /// cancellation or ShutdownInstallerUpdates abort the request.
        /// </summary>
        private static async Task CheckInstallerUpdateOnStartupAsync(CancellationToken ct)
        {
            // The startup check stays cancellable and logs the reason
            // instead of crashing while Revit is still starting.
            using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, _installerUpdateCancellation.Token);

            try
            {
                // startup: true restricts the result to mandatory releases and honours the
                // skipped-release file. The 15-second timeout applies to the server call.
                InstallerUpdateCheckResult checkResult = await Task.Run(() => TryLoadInstallerUpdateInfoAsync(startup: true, requestCancellation.Token, TimeSpan.FromSeconds(STARTUP_TIMEOUT_SECONDS))).ConfigureAwait(false);

                // Re-checked after the await so a result that arrived just as shutdown cancelled
                // the token is not stored.
                requestCancellation.Token.ThrowIfCancellationRequested();

                lock (_installerUpdateUiLock)
                {
                    if (!_installerUpdatesShuttingDown)
                    {
                        // Only stores the result; the idling handler shows it later. A null
                        // UpdateInfo (no update or a failed check) overwrites any earlier pending
                        // info.
                        _pendingInstallerUpdateInfo = checkResult.UpdateInfo;
                    }
                }
            }
            catch (OperationCanceledException exception)
            {
                // Logged as Info when one of the linked tokens requested cancellation, and as
                // Warning when the cancellation came from elsewhere.
                Logger.Write(exception, requestCancellation.IsCancellationRequested ? LogLevel.Info : LogLevel.Warning);
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);
            }
        }

        /// <summary>
        /// User-triggered check. It returns silently when another manual check, an open idling
        /// prompt or a shutdown is already under way. The flag is claimed under the UI lock so two
        /// clicks cannot both pass.
        /// </summary>
        internal static async Task CheckInstallerUpdatesManuallyAsync()
        {
            lock (_installerUpdateUiLock)
            {
                if (_manualUpdateCheckInProgress || _installerUpdatePromptActive || _installerUpdatesShuttingDown)
                {
                    return;
                }

                _manualUpdateCheckInProgress = true;
            }

            try
            {
                // startup: false reports any newer release, ignores the skipped-release file and
                // yields CanSkipRelease = false, so no skip link is offered. Without
                // ConfigureAwait(false) the rest of this method resumes on the caller's captured
                // context, if it has one.
                InstallerUpdateCheckResult checkResult = await Task.Run(() => TryLoadInstallerUpdateInfoAsync(startup: false, _installerUpdateCancellation.Token, TimeSpan.FromSeconds(STARTUP_TIMEOUT_SECONDS)));

                _installerUpdateCancellation.Token.ThrowIfCancellationRequested();

                // Failed is only set when the server answered unsuccessfully. A missing installer
                // artifact or no newer version leaves it false and shows the no-update toast
                // instead.
                if (checkResult.UpdateInfo == null)
                {
                    // The manual path is user-initiated, so confirm both "no update found"
                    // and service failures instead of silently doing nothing.
                    ToastService.Show(
                        "Update_Title".Translate(),
                        (checkResult.Failed ? "Update_CheckFailed" : "Update_NoUpdateAvailable").Translate(),
                        kind: checkResult.Failed ? ToastKind.Error : ToastKind.Info);
                    return;
                }

                lock (_installerUpdateUiLock)
                {
                    // Clears any result parked by the startup check so the idling handler does not
                    // prompt a second time for a release the user just handled.
                    _pendingInstallerUpdateInfo = null;
                }

                // True only when the user picks the download link. Cancel or skip ends the check
                // here.
                if (ShouldDownloadInstallerUpdate(checkResult.UpdateInfo))
                {
                    // Returns null on a successful launch or on cancellation during shutdown, and
                    // a failure response otherwise, which is shown right away on this path.
                    FileDownloadResponse failedDownloadResponse = await DownloadAndRunInstallerUpdateAsync(checkResult.UpdateInfo);

                    if (failedDownloadResponse != null && !_installerUpdatesShuttingDown)
                    {
                        ShowInstallerDownloadFailedDialog(failedDownloadResponse);
                    }
                }
            }
            catch (OperationCanceledException exception)
            {
                // Without shutdown, a cancellation here is treated as a failed check and reported
                // to the user.
                Logger.Write(exception, _installerUpdatesShuttingDown ? LogLevel.Info : LogLevel.Warning);

                if (!_installerUpdatesShuttingDown)
                {
                    ToastService.Show(
                        "Update_Title".Translate(),
                        "Update_CheckFailed".Translate(),
                        kind: ToastKind.Error);
                }
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);

                if (!_installerUpdatesShuttingDown)
                {
                    ToastService.Show(
                        "Update_Title".Translate(),
                        "Update_CheckFailed".Translate(),
                        kind: ToastKind.Error);
                }
            }
            finally
            {
                // Runs on every exit, including the no-update return, so a later manual check or
                // idling pass is not blocked.
                lock (_installerUpdateUiLock)
                {
                    _manualUpdateCheckInProgress = false;
                }
            }
        }

        /// <summary>
        /// One-time shutdown. The flag is set under the startup lock, so an installer launch
        /// holding that lock either finishes first or sees the flag and skips. Cancelling outside
        /// the lock then aborts running requests, and both pending fields are cleared so nothing is
        /// shown afterwards.
        /// </summary>
        internal static void ShutdownInstallerUpdates()
        {
            lock (_startupUpdateLock)
            {
                if (_installerUpdatesShuttingDown)
                {
                    return;
                }

                _installerUpdatesShuttingDown = true;
            }
            _installerUpdateCancellation.Cancel();

            lock (_installerUpdateUiLock)
            {
                _pendingInstallerUpdateInfo = null;
                _pendingInstallerDownloadFailedResponse = null;
            }
        }

        /// <summary>
        /// Claims at most one pending item per call under the UI lock, with a queued download
        /// failure ahead of pending update info. It also marks a prompt as active. The dialog and
        /// toast run outside the lock. If both items are pending, this pass shows the failure and a
        /// later pass shows the update prompt.
        /// </summary>
        internal static void HandleInstallerUpdateOnIdling()
        {
            FileDownloadResponse failedDownloadResponse = null;
            InstallerUpdateInfo updateInfo = null;

            lock (_installerUpdateUiLock)
            {
                if (_installerUpdatesShuttingDown || _installerUpdatePromptActive || _manualUpdateCheckInProgress)
                {
                    return;
                }

                if (_pendingInstallerDownloadFailedResponse != null)
                {
                    failedDownloadResponse = _pendingInstallerDownloadFailedResponse;
                    _pendingInstallerDownloadFailedResponse = null;
                }
                else if (_pendingInstallerUpdateInfo != null)
                {
                    updateInfo = _pendingInstallerUpdateInfo;
                    _pendingInstallerUpdateInfo = null;
                }
                else
                {
                    return;
                }

                // Set inside the same lock that claimed the item, so a manual check or a
                // re-entrant idling call cannot show a second prompt meanwhile.
                _installerUpdatePromptActive = true;
            }

            try
            {
                if (failedDownloadResponse != null)
                {
                    ShowInstallerDownloadFailedDialog(failedDownloadResponse);
                    return;
                }

                // The prompt is modal and synchronous. The download then runs as a tracked
                // background task, and its failure returns through QueueInstallerDownloadFailure
                // to a later idling pass.
                if (ShouldDownloadInstallerUpdate(updateInfo))
                {
                    // Background check failures remain silent, but a confirmed install
                    // should still surface a specific download/verification reason.
                    TelretiaRuntime.Track(DownloadAndQueueInstallerUpdateAsync(updateInfo));
                }
            }
            finally
            {
                // Cleared as soon as the prompt closes, even though the download may still be
                // running, so queued failures can be shown on a later pass.
                lock (_installerUpdateUiLock)
                {
                    _installerUpdatePromptActive = false;
                }
            }
        }

        /// <summary>
        /// Downloads the installer and starts it. It returns null when the installer was started,
        /// when shutdown skipped the launch, or when a cancellation happened during shutdown. Every
        /// other outcome yields a failed response; exceptions become the code "download_failed".
        /// </summary>
        private static async Task<FileDownloadResponse> DownloadAndRunInstallerUpdateAsync(InstallerUpdateInfo updateInfo)
        {
            try
            {
                FileDownloadResponse download = await Task.Run(() =>
                    DownloadLatestInstallerAsync(updateInfo.LatestVersion, _installerUpdateCancellation.Token)).ConfigureAwait(false);

                _installerUpdateCancellation.Token.ThrowIfCancellationRequested();

                // A response without a file path counts as a failure even if Success is set,
                // because StartInstaller needs an existing file.
                if (!download.Success || string.IsNullOrWhiteSpace(download.FilePath))
                {
                    Logger.Write("Installer download failed. Code: " + download.Code + ".", LogLevel.Error);
                    return download;
                }

                // Checking the shutdown flag and starting the process under the startup lock makes
                // the pair atomic with respect to ShutdownInstallerUpdates.
                lock (_startupUpdateLock)
                {
                    if (!_installerUpdatesShuttingDown)
                    {
                        // Throws FileNotFoundException when the file is gone. The general catch
                        // below turns that into a "download_failed" response.
                        StartInstaller(download.FilePath);
                    }
                }
            }
            catch (OperationCanceledException exception)
            {
                Logger.Write(exception, _installerUpdatesShuttingDown ? LogLevel.Info : LogLevel.Warning);

                if (!_installerUpdatesShuttingDown)
                {
                    return new FileDownloadResponse
                    {
                        Success = false,
                        Code = "download_failed"
                    };
                }
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);
                return new FileDownloadResponse
                {
                    Success = false,
                    Code = "download_failed"
                };
            }

            return null;
        }

        /// <summary>
        /// Background variant of the download. Instead of showing a toast from whatever thread the
        /// awaited work resumes on, it queues the failure for HandleInstallerUpdateOnIdling.
        /// </summary>
        private static async Task DownloadAndQueueInstallerUpdateAsync(InstallerUpdateInfo updateInfo)
        {
            FileDownloadResponse failedDownloadResponse = await DownloadAndRunInstallerUpdateAsync(updateInfo).ConfigureAwait(false);

            if (failedDownloadResponse != null)
            {
                QueueInstallerDownloadFailure(failedDownloadResponse);
            }
        }

        /// <summary>
        /// Drops the failure once shutdown has begun. A newer failure replaces an older one that
        /// has not been shown yet.
        /// </summary>
        private static void QueueInstallerDownloadFailure(FileDownloadResponse response)
        {
            lock (_installerUpdateUiLock)
            {
                if (!_installerUpdatesShuttingDown)
                {
                    _pendingInstallerDownloadFailedResponse = response;
                }
            }
        }

        /// <summary>
        /// Shows the prompt and returns true only for the download link. The skip link writes the
        /// trimmed version to the skipped-release file, but only when the info allows skipping. A
        /// failed write raises an error toast. Cancel and skip both return false.
        /// </summary>
        private static bool ShouldDownloadInstallerUpdate(InstallerUpdateInfo updateInfo)
        {
            TaskDialogResult dialogResult = ShowInstallerUpdatePrompt(updateInfo);

            if (dialogResult == TaskDialogResult.CommandLink1)
            {
                return true;
            }

            if (dialogResult == TaskDialogResult.CommandLink2 && updateInfo.CanSkipRelease && !TextFileHelper.WriteFile(GetSkippedInstallerReleasePath(), updateInfo.LatestVersion.Trim(), true))
            {
                ToastService.Show(
                    "Update_Title".Translate(),
                    "Update_SkipFailed".Translate(),
                    kind: ToastKind.Error);
            }

            return false;
        }

        /// <summary>
        /// Kept under the add-in base directory. TryLoadInstallerUpdateInfoAsync reads it only on
        /// the startup path.
        /// </summary>
        private static string GetSkippedInstallerReleasePath()
        {
            return Path.Combine(Globals.AddinBaseDirectory, "updates", "SkippedInstallerRelease.txt");
        }

        /// <summary>
        /// A settings read that throws is logged and treated as disabled, so startup continues
        /// without an update check.
        /// </summary>
        private static bool IsStartupUpdateCheckEnabled()
        {
            try
            {
                return Settings.CheckForUpdatesOnStartup.Value;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Asks the server for the latest release and decides whether to offer one. A non-success
        /// answer sets Failed. A missing installer artifact, no newer version, or (at startup) a
        /// skipped release returns empty info. Otherwise it returns the chosen version and its
        /// changelog text. At startup only mandatory releases count.
        /// </summary>
        private static async Task<InstallerUpdateCheckResult> TryLoadInstallerUpdateInfoAsync(
            bool startup,
            CancellationToken ct,
            TimeSpan? requestTimeout = null)
        {
            Logger.Write("Checking for latest installer release.");

            // Throws InvalidOperationException when no server credentials exist. Both callers
            // catch it and log it as an error.
            EnsureApiClient();

            LicenseClientContext context = CreateContext(null);
            LicenseRequest request = LicenseRequestFactory.CreateLatestReleaseRequest(context);

            LatestReleaseResponse response = await _apiClient.PostHmacAsync<LicenseRequest, LatestReleaseResponse>(
                "get-latest-release",
                request,
                ct,
                requestTimeout).ConfigureAwait(false);

            if (!response.Success)
            {
                Logger.Write(
                    $"Latest installer release check failed. HTTP {response.HttpStatusCode}, Code: {response.Code}.",
                    LogLevel.Warning);

                return new InstallerUpdateCheckResult { Failed = true };
            }

            if (response.Installer == null)
            {
                Logger.Write("No latest installer artifact is available.");
                return new InstallerUpdateCheckResult();
            }

            // A missing add-in version becomes an empty string. That fails TryParseVersionParts,
            // so IsServerVersionNewer returns false and no update is offered.
            string currentVersion = Globals.AddinVersionNumber ?? string.Empty;
            // The installer-specific mandatory version is preferred, with the top-level field as
            // fallback when it is blank.
            string mandatoryVersion = !string.IsNullOrWhiteSpace(response.Installer.LatestMandatoryVersion)
                ? response.Installer.LatestMandatoryVersion
                : response.LatestMandatoryVersion;
            bool hasMandatoryUpdate =
                response.Installer.LatestMandatoryAvailable &&
                IsServerVersionNewer(mandatoryVersion, currentVersion);

            // At startup a non-mandatory release is never offered, even if it is newer.
            if (startup && !hasMandatoryUpdate)
            {
                return new InstallerUpdateCheckResult();
            }

            string latestVersion = !string.IsNullOrWhiteSpace(response.Installer.LatestVersion)
                ? response.Installer.LatestVersion
                : response.LatestVersion;
            bool hasAnyUpdate =
                response.Installer.LatestAvailable &&
                IsServerVersionNewer(latestVersion, currentVersion);
            // The newest release wins whenever it is newer, and the mandatory one is the fallback.
            // Example: current 1.2.0, mandatory 1.3.0 and latest 1.4.0, both available, gives
            // 1.4.0 with IsMandatory true. If the latest flag is false, 1.3.0 is offered instead.
            string updateVersion = hasAnyUpdate ? latestVersion : hasMandatoryUpdate ? mandatoryVersion : null;

            if (string.IsNullOrWhiteSpace(updateVersion))
            {
                Logger.Write(
                    "No newer installer release available. Current: " + currentVersion + ", Latest: " + latestVersion + ".");
                return new InstallerUpdateCheckResult();
            }

            string skippedInstallerReleasePath = GetSkippedInstallerReleasePath();

            // The stored version is compared trimmed and case-insensitively. A release newer than
            // the skipped one does not match, so it is offered again.
            if (startup && File.Exists(skippedInstallerReleasePath))
            {
                string skippedVersion = TextFileHelper.ReadFile(skippedInstallerReleasePath)?.Trim();

                if (string.Equals(skippedVersion, updateVersion.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new InstallerUpdateCheckResult();
                }
            }

            // Picks the changelog that belongs to the chosen version: the general one for the
            // newest release, the mandatory one otherwise.
            string updateChangelog = ConvertChangelogToText(
                hasAnyUpdate ? response.Changelog : response.LatestMandatoryChangelog);

            Logger.Write(
                $"New installer release available. Current: {currentVersion}, Latest: {updateVersion}, Mandatory: {hasMandatoryUpdate}, HasChangelog: {updateChangelog.Length > 0}.");

            // CanSkipRelease follows startup, so the skip link exists only in prompts raised from
            // the startup check.
            return new InstallerUpdateCheckResult
            {
                UpdateInfo = new InstallerUpdateInfo
                {
                    IsMandatory = hasMandatoryUpdate,
                    CanSkipRelease = startup,
                    CurrentVersion = currentVersion,
                    LatestVersion = updateVersion,
                    Changelog = updateChangelog
                }
            };
        }

        /// <summary>
        /// Downloads into &lt;temp&gt;/&lt;sanitized product name&gt;/updates. A fallback file name
        /// built from the version is passed along with the folder.
        /// </summary>
        private static async Task<FileDownloadResponse> DownloadLatestInstallerAsync(string latestVersion, CancellationToken ct)
        {
            EnsureApiClient();

            LicenseClientContext context = CreateContext(null);
            DownloadRequest request = LicenseRequestFactory.CreateDownloadRequest(
                context,
                UPDATE_ARTIFACT_INSTALLER,
                UPDATE_RELEASE_VARIANT_LATEST);

            string safeAddinName = CreateSafeFileSystemName(Globals.AddinLongProductName, "telretia");
            string updateDirectoryPath = Path.Combine(Path.GetTempPath(), safeAddinName, "updates");
            string fallbackFileName = CreateFallbackInstallerFileName(latestVersion);

            FileDownloadResponse download = await _apiClient.PostHmacDownloadAsync<DownloadRequest>(
                "download",
                request,
                updateDirectoryPath,
                fallbackFileName,
                ct).ConfigureAwait(false);

            return download;
        }

        /// <summary>
        /// Example: with a sanitized product name N and version 1.4.0 this gives
        /// "N-installer-1.4.0.msi". A blank version gives "N-installer.msi".
        /// </summary>
        private static string CreateFallbackInstallerFileName(string latestVersion)
        {
            string safeAddinName = CreateSafeFileSystemName(Globals.AddinLongProductName, "telretia");

            string versionSuffix = string.IsNullOrWhiteSpace(latestVersion)
                ? string.Empty
                : "-" + latestVersion;

            return safeAddinName + "-installer" + versionSuffix + ".msi";
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name or path with '_' (for example
        /// "A/B" becomes "A_B"). Blank input, or a result that is blank, falls back to the given
        /// default.
        /// </summary>
        private static string CreateSafeFileSystemName(string value, string fallback)
        {
            string safeValue = string.IsNullOrWhiteSpace(value) ? fallback : value;

            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                safeValue = safeValue.Replace(invalidChar, '_');
            }

            foreach (char invalidChar in Path.GetInvalidPathChars())
            {
                safeValue = safeValue.Replace(invalidChar, '_');
            }

            return string.IsNullOrWhiteSpace(safeValue) ? fallback : safeValue;
        }

        /// <summary>
        /// Builds the update dialog with a Cancel button, a download link, and a skip link only
        /// when skipping is allowed. The changelog goes into the expandable details section only
        /// when it is non-empty. The return value is the dialog's result, which
        /// ShouldDownloadInstallerUpdate maps to download, skip or cancel.
        /// </summary>
        private static TaskDialogResult ShowInstallerUpdatePrompt(InstallerUpdateInfo updateInfo)
        {
            telretiaDialog dialog = new telretiaDialog(
                "Update_Title".Translate(),
                "InstallerUpdate",
                TaskDialogIcon.TaskDialogIconInformation)
            {
                MainInstruction = (updateInfo.IsMandatory
                    ? "Update_MandatoryAvailable"
                    : "Update_Available").Translate(),
                MainContent = "Update_Confirmation".Translate(updateInfo.CurrentVersion, updateInfo.LatestVersion),
                CommonButtons = TaskDialogCommonButtons.Cancel
            };

            // Changelog is never null here: the property defaults to an empty string and
            // ConvertChangelogToText returns empty instead of null.
            if (updateInfo.Changelog.Length > 0)
            {
                dialog.DetailsHeader = "Update_ChangelogHeader".Translate(updateInfo.LatestVersion);
                dialog.DetailsContent = updateInfo.Changelog;
            }

            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                "Update_CommandDownload".Translate(),
                "Update_CommandDownloadDescription".Translate());

            if (updateInfo.CanSkipRelease)
            {
                dialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink2,
                    "Update_CommandSkip".Translate(),
                    "Update_CommandSkipDescription".Translate(updateInfo.LatestVersion));
            }

            return dialog.Show();
        }

        private static void ShowInstallerDownloadFailedDialog(FileDownloadResponse response)
        {
            // Shows the server's failure code in the message when there is one, otherwise a
            // generic download failure text.
            string detailText = response == null || string.IsNullOrWhiteSpace(response.Code) ? "Update_DownloadFailed".Translate() : "Update_DownloadFailedDetails".Translate(response.Code);

            ToastService.Show(
                "Update_Title".Translate(),
                detailText,
                kind: ToastKind.Error);
        }

        /// <summary>
        /// UseShellExecute = true lets Windows open the .msi through its file association instead
        /// of running it as an executable.
        /// </summary>
        private static void StartInstaller(string filePath)
        {
            // Throws instead of returning, so the caller's catch reports a download failure.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("Downloaded installer file was not found.", filePath);
            }

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            };

            Process.Start(processStartInfo);
            Logger.Write("Installer started: " + filePath);
        }

        /// <summary>
        /// Turns an HTML changelog into plain text. Script and style blocks are dropped, list items
        /// become bullet lines, block tags become line breaks, other tags are stripped, entities
        /// are decoded, and whitespace is collapsed. Example:
        /// "&lt;ul&gt;&lt;li&gt;A&lt;/li&gt;&lt;li&gt;B&lt;/li&gt;&lt;/ul&gt;" becomes "\n\n• A\n•
        /// B\n" before the final steps and "• A\n• B" after them.
        /// </summary>
        internal static string ConvertChangelogToText(string changelog)
        {
            if (string.IsNullOrWhiteSpace(changelog))
            {
                return string.Empty;
            }

            // Normalizes all line endings to '\n' so the later split and the newline-counting
            // patterns see every line.
            string markup = changelog.Replace("\r\n", "\n").Replace('\r', '\n');

            // Removes script and style elements together with their content. Singleline lets '.'
            // span lines, the lazy match stops at the first closing tag, and the backreference
            // requires that closing tag to have the same name.
            markup = Regex.Replace(
                markup,
                @"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>",
                string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            markup = Regex.Replace(markup, @"<\s*li\b[^>]*>", "\n" + ListBulletPrefix, RegexOptions.IgnoreCase);
            // Turns <br>, <br/> and <br /> into line breaks.
            markup = Regex.Replace(markup, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            // Both opening and closing block tags become line breaks, so a paragraph is separated
            // from the text before and after it.
            markup = Regex.Replace(
                markup,
                @"<\s*/?\s*(p|div|ul|ol|h[1-6]|blockquote|pre|table|tr)\b[^>]*>",
                "\n",
                RegexOptions.IgnoreCase);
            // Strips all remaining tags, such as </li>, <b> or <a>. This runs before entity
            // decoding so that decoded "<" characters are not mistaken for tags.
            markup = Regex.Replace(markup, @"<[^>]*>", string.Empty);

            // Non-breaking spaces become normal spaces so the per-line collapsing below treats
            // them like any other space.
            string text = WebUtility.HtmlDecode(markup).Replace('\u00A0', ' ');
            string[] lines = text.Split('\n');

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                // Collapses runs of spaces and tabs inside each line and trims it, so a line of
                // only whitespace becomes empty.
                lines[lineIndex] = Regex.Replace(lines[lineIndex], @"[ \t]+", " ").Trim();
            }

            // Allows at most one blank line between blocks.
            text = Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n");

            // HTML list newlines can become visually empty list items after bullets
            // are generated. Collapse only whitespace-only separators between items.
            return Regex.Replace(text, @"\n{2,}(?=" + ListBulletPrefix + ")", "\n").Trim();
        }

        /// <summary>
        /// Compares up to four numeric parts left to right and stops at the first difference.
        /// Example: "1.10" against "1.9.3" compares [1,10,0,0] with [1,9,3,0] and returns true at
        /// the second part. Equal versions, or a version that cannot be parsed on either side,
        /// return false, so no update is offered.
        /// </summary>
        private static bool IsServerVersionNewer(string latestVersion, string currentVersion)
        {
            if (!TryParseVersionParts(latestVersion, out int[] latestParts))
            {
                Logger.Write("Latest installer version could not be parsed: " + latestVersion, LogLevel.Warning);
                return false;
            }

            if (!TryParseVersionParts(currentVersion, out int[] currentParts))
            {
                Logger.Write("Current add-in version could not be parsed: " + currentVersion, LogLevel.Warning);
                return false;
            }

            for (int i = 0; i < 4; i++)
            {
                if (latestParts[i] > currentParts[i])
                {
                    return true;
                }

                if (latestParts[i] < currentParts[i])
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Cuts any suffix from the first '-' or '+' ("2.1.0-beta" becomes "2.1.0") and accepts one
        /// to four dot-separated parts. Missing parts stay zero, so "2" reads as [2,0,0,0].
        /// NumberStyles.None rejects signs, spaces and empty parts, so "v1.2", "1..2" and "-beta"
        /// all fail. A part above int.MaxValue fails too.
        /// </summary>
        private static bool TryParseVersionParts(string versionText, out int[] parts)
        {
            parts = new int[4];

            if (string.IsNullOrWhiteSpace(versionText))
            {
                return false;
            }

            string normalized = versionText.Trim();
            int suffixIndex = normalized.IndexOfAny(new char[] { '-', '+' });

            if (suffixIndex >= 0)
            {
                normalized = normalized.Substring(0, suffixIndex);
            }

            string[] segments = normalized.Split('.');

            if (segments.Length == 0 || segments.Length > 4)
            {
                return false;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                if (!int.TryParse(segments[i], NumberStyles.None, CultureInfo.InvariantCulture, out int part))
                {
                    return false;
                }

                parts[i] = part;
            }

            return true;
        }
        #endregion

        #region Public API

        /// <summary>
        /// Protects only _isActive, so IsLicenseActive never waits on the snapshot lock.
        /// </summary>
        private static readonly object _activeLock = new object();
        /// <summary>
        /// Guards _snapshot, writes of the cached bearer token, and the initial-snapshot flag.
        /// </summary>
        private static readonly object _stateLock = new object();
        /// <summary>
        /// Built by the static field initializer, which runs before any static field of this class
        /// is first used. Globals.AddinBaseDirectory therefore has to be set by then.
        /// </summary>
        private static readonly SecretService _secrets = new SecretService(Globals.AddinBaseDirectory, DataProtectionScope.LocalMachine);
        /// <summary>
        /// A fresh snapshot has Status Unknown, the enum's zero value, so nothing counts as
        /// licensed until ApplySnapshot or RestoreSession replaces it.
        /// </summary>
        private static LicenseSnapshot _snapshot = new LicenseSnapshot();
        private static volatile bool _initialSnapshotCreationStarted;

        /// <summary>
        /// Key names used by CaptureSession and RestoreSession in the shared session dictionary.
        /// </summary>
        private const string SnapshotKey = "License.Snapshot";
        private const string InitialCheckKey = "License.InitialCheckStarted";
        private const string UpdateCheckKey = "License.StartupUpdateCheckStarted";

        public static bool IsLicenseActive()
        {
            lock (_activeLock)
            {
                return _isActive;
            }
        }

        /// <summary>
        /// True only when the current snapshot is active and its Features map holds the key with
        /// the value true. The lookup uses whatever comparer the Features dictionary was built
        /// with, unlike GetAvailableFeatures, which builds a case-insensitive set.
        /// </summary>
        public static bool IsFeatureAvailable(string featureKey)
        {
            if (string.IsNullOrWhiteSpace(featureKey))
            {
                return false;
            }

            lock (_stateLock)
            {
                if (_snapshot == null)
                {
                    return false;
                }

                if (!_snapshot.IsActive)
                {
                    return false;
                }

                if (_snapshot.Features == null)
                {
                    return false;
                }

                return _snapshot.Features.TryGetValue(featureKey, out var enabled) && enabled;
            }
        }

        /// <summary>
        /// Builds a new set on every call, so callers may change it freely. Keys that differ only
        /// in case collapse into one entry, and blank keys are skipped.
        /// </summary>
        public static HashSet<string> GetAvailableFeatures()
        {
            lock (_stateLock)
            {
                HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                if (_snapshot == null)
                {
                    return result;
                }

                if (!_snapshot.IsActive)
                {
                    return result;
                }

                if (_snapshot.Features == null)
                {
                    return result;
                }

                foreach (var feature in _snapshot.Features)
                {
                    if (!string.IsNullOrWhiteSpace(feature.Key) && feature.Value)
                    {
                        result.Add(feature.Key);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Starts at most once per runtime: StartRuntime resets the flag, and RestoreSession may
        /// restore it as already started. The update runs as a tracked background task with a
        /// 15-second request timeout and one retry of token validation on timeout.
        /// </summary>
        internal static void StartInitialSnapshotCreation()
        {
            lock (_stateLock)
            {
                if (_initialSnapshotCreationStarted)
                {
                    Logger.Write("Initial snapshot creation was already started.", LogLevel.Debug);
                    return;
                }

                _initialSnapshotCreationStarted = true;
            }

            TelretiaRuntime.Track(Task.Run(async () =>
            {
                try
                {
                    Logger.Write("Initial snapshot creation started.");
                    // No caller token is passed, so only the runtime state, the timeout or an
                    // exception can end the update early. Cancellations are swallowed silently
                    // below.
                    await UpdateAsync(null, CancellationToken.None, requestTimeout: TimeSpan.FromSeconds(15), retryStoredTokenValidationOnTimeout: true).ConfigureAwait(false);
                    Logger.Write("Initial snapshot creation completed.");
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    Logger.Write(exception, LogLevel.Error);
                }
            }));
        }

        /// <summary>
        /// Returns the shared instance itself; callers see the same object that ApplySnapshot
        /// stored.
        /// </summary>
        private static LicenseSnapshot GetSnapshot()
        {
            lock (_stateLock)
            {
                return _snapshot;
            }
        }

        /// <summary>
        /// Public overload without a custom timeout, so requests use the client's default from
        /// s_httpTimeout.
        /// </summary>
        public static Task<LicenseSnapshot> UpdateAsync(string newLicenseKey = null, CancellationToken ct = default)
        {
            return UpdateAsync(newLicenseKey, ct, requestTimeout: null);
        }

        /// <summary>
        /// Refreshes the license. It first tries the stored bearer token, and when validation
        /// yields nothing usable it activates with the explicit, stored or login-ID key. A null
        /// operation handle from TelretiaRuntime.EnterOperation becomes OperationCanceledException.
        /// Other exceptions become an applied Unknown snapshot instead of propagating.
        /// </summary>
        private static async Task<LicenseSnapshot> UpdateAsync(string newLicenseKey, CancellationToken ct, TimeSpan? requestTimeout, bool retryStoredTokenValidationOnTimeout = false)
        {
            using IDisposable runtimeOperation = TelretiaRuntime.EnterOperation();

            if (runtimeOperation == null)
            {
                throw new OperationCanceledException();
            }

            LicenseClientContext context = null;

            try
            {
                Logger.Write("Starting license update.");

                EnsureApiClient();

                context = CreateContext(newLicenseKey);

                // When the effective key differs from the stored one, the new key is saved and the
                // old token deleted, so a token issued for another key is never validated.
                HandleLicenseKeyChange(context);
                LoadStoredBearerToken();

                LicenseSnapshot validationSnapshot = await TryValidateStoredTokenAsync(
                    context,
                    ct,
                    requestTimeout,
                    retryStoredTokenValidationOnTimeout).ConfigureAwait(false);

                // A non-null result is either an active state or a final failure. In both cases no
                // activation is tried.
                if (validationSnapshot != null)
                {
                    return ApplySnapshot(validationSnapshot);
                }

                if (!context.HasExplicitLicenseKey)
                {
                    Logger.Write("No valid token available. Activating stored or user-based license key to load a server-backed state.");
                }

                LicenseSnapshot activationSnapshot = await ActivateInternalAsync(context, ct, requestTimeout).ConfigureAwait(false);

                return ApplySnapshot(activationSnapshot);
            }
            catch (OperationCanceledException exception)
            {
                LogRequestCancellation(exception, ct, "License update");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);

                if (context == null)
                {
                    // The context is still null when EnsureApiClient or CreateContext threw.
                    // readStoredKey: false builds the fallback context without reading the secret
                    // store again.
                    context = CreateContext(newLicenseKey, readStoredKey: false);
                }

                // Unknown is not an active status, so a failed update clears the active flag and
                // hides every feature.
                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "License update failed.");

                return ApplySnapshot(snapshot);
            }
        }

        /// <summary>
        /// Activates with a key entered by the user. HasExplicitLicenseKey is forced true even when
        /// licenseKey is blank. PrepareStoredLicenseBeforeActivationAttempt then saves the
        /// effective key, which CreateContext may have taken from the stored key or the login ID,
        /// before the server is called.
        /// </summary>
        public static async Task<LicenseSnapshot> ActivateAsync(string licenseKey, CancellationToken ct = default)
        {
            using IDisposable runtimeOperation = TelretiaRuntime.EnterOperation();

            if (runtimeOperation == null)
            {
                throw new OperationCanceledException();
            }

            LicenseClientContext context = null;

            try
            {
                EnsureApiClient();

                context = CreateContext(licenseKey);
                context.HasExplicitLicenseKey = true;

                LicenseSnapshot snapshot = await ActivateInternalAsync(context, ct).ConfigureAwait(false);

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException exception)
            {
                LogRequestCancellation(exception, ct, "License activation");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);

                if (context == null)
                {
                    context = CreateContext(licenseKey, readStoredKey: false);
                }

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "License activation failed.");

                return ApplySnapshot(snapshot);
            }
        }

        public static async Task<LicenseSnapshot> RequestTrialAsync(string licenseKey, string userEmail, string userCompany, CancellationToken ct = default)
        {
            using IDisposable runtimeOperation = TelretiaRuntime.EnterOperation();

            if (runtimeOperation == null)
            {
                throw new OperationCanceledException();
            }

            LicenseClientContext context = null;

            try
            {
                EnsureApiClient();

                context = CreateContext(licenseKey);
                context.HasExplicitLicenseKey = true;
                // Email and company are trimmed, and null becomes an empty string before they go
                // into the trial request.
                context.UserEmail = userEmail?.Trim() ?? string.Empty;
                context.UserCompany = userCompany?.Trim() ?? string.Empty;
                context.AppVersion = Globals.AddinVersionNumber;

                LicenseSnapshot snapshot = await RequestTrialInternalAsync(context, ct).ConfigureAwait(false);

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException exception)
            {
                LogRequestCancellation(exception, ct, "Trial license request");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);

                if (context == null)
                {
                    context = CreateContext(licenseKey, readStoredKey: false);
                }

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "Trial license request failed.");

                return ApplySnapshot(snapshot);
            }
        }

        /// <summary>
        /// Deactivates this machine's activation with the stored bearer token. While another
        /// release runs, this returns an Unknown snapshot at once, and that snapshot is applied
        /// like any other result.
        /// </summary>
        public static async Task<LicenseSnapshot> ReleaseAsync(CancellationToken ct = default)
        {
            using IDisposable runtimeOperation = TelretiaRuntime.EnterOperation();

            if (runtimeOperation == null)
            {
                throw new OperationCanceledException();
            }

            if (_deactivationInProgress)
            {
                Logger.Write("Deactivation already in progress.", LogLevel.Warning);

                LicenseClientContext busyContext = CreateContext(null);
                LicenseSnapshot busySnapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    busyContext,
                    LicenseState.Unknown,
                    "Deactivation already in progress.");

                return ApplySnapshot(busySnapshot);
            }

            _deactivationInProgress = true;

            LicenseClientContext context = null;

            try
            {
                Logger.Write("Starting license release.");

                EnsureApiClient();

                context = CreateContext(null);

                LoadStoredBearerToken();

                // Without a token nothing is sent to the server, and the result is applied as
                // Inactive.
                if (string.IsNullOrWhiteSpace(_bearerToken))
                {
                    Logger.Write("No bearer token available. Nothing to release.");
                    DeleteBearerToken();

                    LicenseSnapshot inactiveSnapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                        context,
                        LicenseState.Inactive,
                        "No local activation token available.");

                    return ApplySnapshot(inactiveSnapshot);
                }

                LicenseRequest request = LicenseRequestFactory.CreateLicenseRequest(context);

                LicenseApiResponse response = await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                    "deactivate",
                    request,
                    _bearerToken,
                    ct).ConfigureAwait(false);

                // The token is kept when the server failed for a reason that does not invalidate
                // it, so a later release can try again.
                if (response.Success || LicenseStateMapper.ShouldDeleteBearerToken(response.Code))
                {
                    DeleteBearerToken();
                    Logger.Write("Bearer token deleted after release.");
                }

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(
                    context,
                    response,
                    null);

                // A successful deactivation always ends as Inactive, whatever status the factory
                // derived from the response.
                if (response.Success)
                {
                    snapshot.Status = LicenseState.Inactive;
                }

                return ApplySnapshot(snapshot);
            }
            catch (OperationCanceledException exception)
            {
                LogRequestCancellation(exception, ct, "License release");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);

                if (context == null)
                {
                    context = CreateContext(null, readStoredKey: false);
                }

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "License release failed.");

                return ApplySnapshot(snapshot);
            }
            finally
            {
                // Runs for every path inside the try. The busy return above happens before the
                // flag is set, so this does not apply to it.
                _deactivationInProgress = false;
                Logger.Write("Deactivation routine finished.", LogLevel.Debug);
            }

        }

        /// <summary>
        /// Sends a bug report with an optional log file. Unlike the license calls it neither enters
        /// a runtime operation nor applies a snapshot. It returns the server response, or a local
        /// failure with code "invalid_message", "log_unavailable" or "bugreport_failed".
        /// </summary>
        internal static async Task<ServerResponseBase> SendBugReportAsync(string message, bool includeLogFile, CancellationToken ct = default)
        {
            try
            {
                Logger.Write("Sending bug report.");

                if (string.IsNullOrWhiteSpace(message))
                {
                    return CreateLocalBugReportFailure("invalid_message", "Bug report message is empty.");
                }

                EnsureApiClient();

                LicenseClientContext context = CreateContext(null);
                BugReportRequest request = LicenseRequestFactory.CreateBugReportRequest(context, message);

                string addinLogFilePath = GetBugReportLogFilePath(includeLogFile);

                // A log that was asked for but cannot be attached fails the whole report instead
                // of sending it without the file.
                if (includeLogFile && addinLogFilePath == null)
                {
                    return CreateLocalBugReportFailure("log_unavailable", "The requested log attachment is unavailable.");
                }

                ServerResponseBase response = await _apiClient.PostMultipartHmacAsync<BugReportRequest, ServerResponseBase>(
                    "bugreport",
                    request,
                    addinLogFilePath,
                    ct).ConfigureAwait(false);

                Logger.Write($"Bug report response: HTTP {response.HttpStatusCode}, Code: {response.Code}.");

                return response;
            }
            catch (OperationCanceledException exception)
            {
                LogRequestCancellation(exception, ct, "Bug report send");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Write(exception, LogLevel.Error);
                return CreateLocalBugReportFailure("bugreport_failed", "Bug report could not be sent.");
            }
        }

        /// <summary>
        /// Counts a cancellation as requested when the caller's token or the runtime token is
        /// cancelled. Any other cancellation is logged as a timeout, with the exception at Warning
        /// level.
        /// </summary>
        private static void LogRequestCancellation(OperationCanceledException exception, CancellationToken cancellation, string operation)
        {
            if (cancellation.IsCancellationRequested || TelretiaRuntime.Cancellation.IsCancellationRequested)
            {
                Logger.Write(operation + " cancelled.");
                return;
            }

            Logger.Write(operation + " timed out.", LogLevel.Warning);
            Logger.Write(exception, LogLevel.Warning);
        }

        /// <summary>
        /// Returns the log path only when attaching was asked for, the file exists, its extension
        /// is .log (any case), and it is at most 20 MB (20,971,520 bytes). Otherwise it returns
        /// null with a log entry.
        /// </summary>
        private static string GetBugReportLogFilePath(bool includeLogFile)
        {
            if (!includeLogFile)
            {
                Logger.Write("Bug report will be sent without log file.");
                return null;
            }

            string addinLogFilePath = Logger.LogFilePath;

            if (string.IsNullOrWhiteSpace(addinLogFilePath) || !File.Exists(addinLogFilePath))
            {
                Logger.Write("Bug report log file does not exist.", LogLevel.Warning);
                return null;
            }

            if (!string.Equals(Path.GetExtension(addinLogFilePath), ".log", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Write("Bug report log file was skipped because the extension is not .log.", LogLevel.Warning);
                return null;
            }

            FileInfo fileInfo = new FileInfo(addinLogFilePath);

            if (fileInfo.Length > 20L * 1024L * 1024L)
            {
                Logger.Write("Bug report log file was skipped because it exceeds 20 MB.", LogLevel.Warning);
                return null;
            }

            return addinLogFilePath;
        }

        private static ServerResponseBase CreateLocalBugReportFailure(string code, string message)
        {
            return new ServerResponseBase
            {
                Success = false,
                Code = code,
                Message = message
            };
        }

        #endregion

        #region PrivateHelperFunctions

        /// <summary>
        /// Returns the snapshot for an active state or a final license failure, and null when the
        /// caller should fall back to activation. Every non-active outcome deletes the stored token
        /// first.
        /// </summary>
        private static async Task<LicenseSnapshot> TryValidateStoredTokenAsync(
            LicenseClientContext context,
            CancellationToken ct,
            TimeSpan? requestTimeout,
            bool retryOnTimeout)
        {
            if (string.IsNullOrWhiteSpace(_bearerToken))
            {
                Logger.Write("No stored bearer token available.", LogLevel.Debug);
                return null;
            }

            Logger.Write("Validating stored bearer token.");

            LicenseRequest request = LicenseRequestFactory.CreateLicenseRequest(context);
            LicenseApiResponse response = null;
            // With retryOnTimeout the validate call may run twice; otherwise it runs once.
            int maxAttempts = retryOnTimeout ? 2 : 1;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    response = await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                        "validate",
                        request,
                        _bearerToken,
                        ct,
                        requestTimeout).ConfigureAwait(false);
                    break;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested && attempt < maxAttempts)
                {
                    Logger.Write("Stored bearer token validation timed out. Retrying once.", LogLevel.Warning);
                }
            }

            // The response is non-null here because the loop either broke after a response or let
            // the exception escape.
            LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(
                context,
                response,
                _bearerToken);

            if (snapshot.IsActive)
            {
                Logger.Write("Stored bearer token is valid.");
                return snapshot;
            }

            // Checked before IsFinalLicenseFailure, so a code matching both leads to activation
            // with null instead of a final result.
            if (LicenseStateMapper.ShouldDeleteBearerToken(response.Code))
            {
                Logger.Write("Stored bearer token is no longer usable. Deleting token.", LogLevel.Warning);
                DeleteBearerToken();
                return null;
            }

            if (LicenseStateMapper.IsFinalLicenseFailure(response.Code))
            {
                Logger.Write($"Validation returned final license state: {snapshot.Status}.");
                DeleteBearerToken();
                ResetLicenseKeyIfRequired(response, snapshot);
                return snapshot;
            }

            Logger.Write("Stored bearer token validation failed. Code: " + response.Code + ".", LogLevel.Warning);
            DeleteBearerToken();
            return null;
        }

        /// <summary>
        /// Issues a new token for an existing activation, saves it, and validates it right away.
        /// When the token request fails, a final failure code yields a denied snapshot and any
        /// other code yields null.
        /// </summary>
        private static async Task<LicenseSnapshot> TryCreateTokenForExistingActivationAsync(
            LicenseClientContext context,
            CancellationToken ct)
        {
            Logger.Write("Trying to create a new bearer token for existing activation.");

            LicenseRequest request = LicenseRequestFactory.CreateLicenseRequest(context);

            TokenResponse tokenResponse = await _apiClient.PostHmacAsync<LicenseRequest, TokenResponse>(
                "token",
                request,
                ct).ConfigureAwait(false);

            if (!tokenResponse.Success || tokenResponse.Token == null || string.IsNullOrWhiteSpace(tokenResponse.Token.AccessToken))
            {
                Logger.Write("Token creation failed. Code: " + tokenResponse.Code + ".", LogLevel.Warning);

                if (LicenseStateMapper.ShouldResetLicenseKey(tokenResponse.Code))
                {
                    DeleteBearerToken();
                }

                if (LicenseStateMapper.IsFinalLicenseFailure(tokenResponse.Code))
                {
                    LicenseSnapshot deniedSnapshot = LicenseSnapshotFactory.CreateFromResponse(
                        context,
                        tokenResponse,
                        null);

                    ResetLicenseKeyIfRequired(tokenResponse, deniedSnapshot);
                    return deniedSnapshot;
                }

                return null;
            }

            // Saved before validation. It is removed again below when validation reports a code
            // that makes the token unusable.
            SaveBearerToken(tokenResponse.Token.AccessToken);

            LicenseApiResponse validateResponse = await _apiClient.PostBearerAsync<LicenseRequest, LicenseApiResponse>(
                "validate",
                request,
                tokenResponse.Token.AccessToken,
                ct).ConfigureAwait(false);

            LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(
                context,
                validateResponse,
                tokenResponse.Token.AccessToken);

            if (!snapshot.IsActive)
            {
                if (LicenseStateMapper.ShouldDeleteBearerToken(validateResponse.Code))
                {
                    DeleteBearerToken();
                }

                ResetLicenseKeyIfRequired(validateResponse, snapshot);
            }

            return snapshot;
        }

        /// <summary>
        /// Activates with the context's key, or returns an Unknown local snapshot without calling
        /// the server while an activation or trial is already running. Only an active result
        /// persists the key and token.
        /// </summary>
        private static async Task<LicenseSnapshot> ActivateInternalAsync(
            LicenseClientContext context,
            CancellationToken ct,
            TimeSpan? requestTimeout = null)
        {
            if (_activationInProgress)
            {
                Logger.Write("Activation already in progress.", LogLevel.Warning);

                return LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "Activation already in progress.");
            }

            _activationInProgress = true;

            try
            {
                Logger.Write("Activating license.");

                // Always deletes the stored bearer token before the server is called, so a failed
                // activation never leaves the old token behind.
                PrepareStoredLicenseBeforeActivationAttempt(context);

                LicenseRequest request = LicenseRequestFactory.CreateLicenseRequest(context);

                ActivationResponse response = await _apiClient.PostHmacAsync<LicenseRequest, ActivationResponse>(
                    "activate",
                    request,
                    ct,
                    requestTimeout).ConfigureAwait(false);

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(
                    context,
                    response,
                    response.Token?.AccessToken);

                if (snapshot.IsActive)
                {
                    // SaveLicenseKey and SaveBearerToken ignore blank values, so an active
                    // response without a token leaves no token stored.
                    SaveLicenseKey(snapshot.LicenseKey);

                    SaveBearerToken(snapshot.AccessToken);
                    Logger.Write("License activation completed.");
                }
                else
                {
                    Logger.Write($"License activation did not produce an active state: {snapshot.Status}.", LogLevel.Warning);
                    ResetLicenseKeyIfRequired(response, snapshot);
                }

                return snapshot;
            }
            finally
            {
                _activationInProgress = false;
                Logger.Write("Activation routine finished.", LogLevel.Debug);

            }
        }

        /// <summary>
        /// Handles the stored key before activation. An automatic attempt keeps the stored key. An
        /// explicit key is stored, and an explicit but blank key deletes the stored one. The bearer
        /// token is deleted in every branch.
        /// </summary>
        private static void PrepareStoredLicenseBeforeActivationAttempt(LicenseClientContext context)
        {
            DeleteBearerToken();

            if (context == null)
            {
                Logger.Write("Stored bearer token deleted before activation attempt. No license context was available.", LogLevel.Warning);
                return;
            }

            if (!context.HasExplicitLicenseKey)
            {
                Logger.Write("Stored bearer token deleted before automatic activation attempt. Stored license key was kept.");
                return;
            }

            if (string.IsNullOrWhiteSpace(context.LicenseKey))
            {
                DeleteLicenseKey();
                Logger.Write("Stored license key deleted before activation attempt because the explicit license key was empty.", LogLevel.Warning);
                return;
            }

            SaveLicenseKey(context.LicenseKey);
            Logger.Write("New explicit license key stored before activation attempt. Stored bearer token was deleted.");
        }

        /// <summary>
        /// Shares _activationInProgress with activation, so a trial request and an activation
        /// exclude each other. Unlike activation, a non-active result does not reset the stored
        /// key.
        /// </summary>
        private static async Task<LicenseSnapshot> RequestTrialInternalAsync(LicenseClientContext context, CancellationToken ct)
        {
            if (_activationInProgress)
            {
                Logger.Write("Trial request ignored because another activation is already in progress.", LogLevel.Warning);

                return LicenseSnapshotFactory.CreateLocalOnlySnapshot(
                    context,
                    LicenseState.Unknown,
                    "Activation already in progress.");
            }

            _activationInProgress = true;

            try
            {
                Logger.Write("Requesting trial license.");

                TrialRequest request = LicenseRequestFactory.CreateTrialRequest(context);

                ActivationResponse response = await _apiClient.PostHmacAsync<TrialRequest, ActivationResponse>(
                    "start-trial",
                    request,
                    ct).ConfigureAwait(false);

                LicenseSnapshot snapshot = LicenseSnapshotFactory.CreateFromResponse(
                    context,
                    response,
                    response.Token?.AccessToken);

                if (snapshot.IsActive)
                {
                    SaveLicenseKey(snapshot.LicenseKey);

                    SaveBearerToken(snapshot.AccessToken);
                    Logger.Write("Trial license request completed.");
                }
                else
                {
                    Logger.Write($"Trial license request did not produce an active state: {snapshot.Status}.", LogLevel.Warning);
                }

                return snapshot;
            }
            finally
            {
                _activationInProgress = false;
                Logger.Write("Trial request routine finished.", LogLevel.Debug);
            }

        }
        /// <summary>
        /// Single place where the shared state changes. Null becomes an Unknown snapshot, the
        /// snapshot is swapped under _stateLock, and _isActive is mirrored under _activeLock. The
        /// ribbon is refreshed only when activity or the feature map differs from the previous
        /// snapshot. The applied snapshot is returned to the caller.
        /// </summary>
        private static LicenseSnapshot ApplySnapshot(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                snapshot = new LicenseSnapshot
                {
                    Status = LicenseState.Unknown
                };
            }

            LicenseSnapshot oldSnapshot;

            lock (_stateLock)
            {
                oldSnapshot = _snapshot;
                _snapshot = snapshot;
            }

            lock (_activeLock)
            {
                _isActive = snapshot.IsActive;
            }

            if (HasUiRelevantLicenseStateChanged(oldSnapshot, snapshot))
            {
                Logger.Write("License state relevant for UI changed. Updating ribbon state.");
                RibbonMenu.UpdateRibbonState();
            }

            Logger.Write($"License snapshot applied. State: {snapshot.Status}.");

            return snapshot;
        }

        /// <summary>
        /// Bootstraps the secret store and loads credentials on every call. It throws when there
        /// are none, even if a client already exists. The client is built only once, with the
        /// credentials loaded at that time.
        /// </summary>
        private static void EnsureApiClient()
        {
            _secrets.EnsureBootstrapped();

            var creds = _secrets.TryLoadCreds();

            if (creds == null)
            {
                throw new InvalidOperationException("No license server credentials available.");
            }

            if (_apiClient == null)
            {
                _apiClient = new LicenseApiClient(creds, s_httpTimeout);
            }
        }

        /// <summary>
        /// Chooses the key in this order: the explicit key (trimmed), the stored key, then the
        /// Revit login ID. Example: " K1 " gives "K1" with HasExplicitLicenseKey true; null with a
        /// stored "K2" gives "K2"; with nothing stored the login ID is used. If all are empty, the
        /// key is an empty string.
        /// </summary>
        private static LicenseClientContext CreateContext(string newLicenseKey, bool readStoredKey = true)
        {
            string storedLicenseKey = readStoredKey ? _secrets.TryLoadLicenseKey() : null;
            string effectiveLicenseKey = !string.IsNullOrWhiteSpace(newLicenseKey)
                ? newLicenseKey.Trim()
                : storedLicenseKey;

            if (string.IsNullOrWhiteSpace(effectiveLicenseKey))
            {
                effectiveLicenseKey = Globals.RevitLoginUserId;
            }

            return new LicenseClientContext
            {
                LicenseKey = effectiveLicenseKey ?? string.Empty,
                HasExplicitLicenseKey = !string.IsNullOrWhiteSpace(newLicenseKey),
                UserIdentifier = Globals.RevitLoginUserId ?? string.Empty,
                UserName = Globals.RevitUserName ?? string.Empty,
                MachineIdentifier = Environment.MachineName,
                TimezoneId = "Europe/Berlin",
                AppVersion = Globals.AddinVersionNumber
            };
        }

        private static void HandleLicenseKeyChange(LicenseClientContext context)
        {
            string storedKey = _secrets.TryLoadLicenseKey();

            // Ordinal, case-sensitive comparison. A missing stored key differs from any non-null
            // key, so the first run saves the effective key.
            if (string.Equals(storedKey, context.LicenseKey, StringComparison.Ordinal))
            {
                return;
            }

            Logger.Write("License key changed. Stored bearer token will be deleted.");

            SaveLicenseKey(context.LicenseKey);
            DeleteBearerToken();
        }

        private static void LoadStoredBearerToken()
        {
            // A token already cached in memory wins over the stored copy.
            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                return;
            }

            _bearerToken = _secrets.TryLoadBearerToken();

            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                Logger.Write("Stored bearer token loaded.", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Resets the stored key to the Revit login ID when the response code calls for it. A
        /// still-valid multi-seat license that is only inactive keeps its key.
        /// </summary>
        private static void ResetLicenseKeyIfRequired(ServerResponseBase response, LicenseSnapshot snapshot)
        {
            if (response == null)
            {
                return;
            }

            if (!LicenseStateMapper.ShouldResetLicenseKey(response.Code))
            {
                return;
            }

            if (ShouldKeepInactiveMultiSeatLicenseKey(response.Code, snapshot))
            {
                Logger.Write("Stored license key was kept because the inactive state belongs to a still valid multi-seat license.");
                return;
            }

            ResetLicenseKeyToLoginUserId(snapshot);
        }

        /// <summary>
        /// Keeps the key only when all three hold: the code means inactive, the key looks like a
        /// multi-seat key, and the expiry date has not passed.
        /// </summary>
        private static bool ShouldKeepInactiveMultiSeatLicenseKey(string code, LicenseSnapshot snapshot)
        {
            if (!LicenseStateMapper.IsLicenseInactive(code))
            {
                return false;
            }

            if (!HasMultiSeatLicenseKey(snapshot))
            {
                return false;
            }

            return IsLicenseDateStillValid(snapshot);
        }

        /// <summary>
        /// A key equal to the login ID never counts as multi-seat. Otherwise any of these is
        /// enough: a license type other than "single", more than one seat, or a non-empty seat user
        /// list.
        /// </summary>
        private static bool HasMultiSeatLicenseKey(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshot.LicenseKey))
            {
                return false;
            }

            if (string.Equals(snapshot.LicenseKey, Globals.RevitLoginUserId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(snapshot.LicenseType) && !snapshot.IsUserBased)
            {
                return true;
            }

            if (snapshot.MaxSeats > 1)
            {
                return true;
            }

            if (snapshot.SeatUsers != null && snapshot.SeatUsers.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// No expiry date counts as valid, and an unparsable one is kept with a warning. Parsing
        /// uses the current culture. Only calendar dates are compared, so a license expiring today
        /// still counts as valid today.
        /// </summary>
        private static bool IsLicenseDateStillValid(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(snapshot.ExpiresOn))
            {
                return true;
            }

            if (DateTimeOffset.TryParse(snapshot.ExpiresOn, out DateTimeOffset expires))
            {
                return expires.Date >= DateTimeOffset.Now.Date;
            }

            if (DateTime.TryParse(snapshot.ExpiresOn, out DateTime expiresDateTime))
            {
                return expiresDateTime.Date >= DateTime.Now.Date;
            }

            Logger.Write("License expiration date could not be parsed. Keeping multi-seat license key.", LogLevel.Warning);
            return true;
        }

        /// <summary>
        /// Updates both the stored key and the given snapshot's key. Without a login ID both are
        /// cleared instead.
        /// </summary>
        private static void ResetLicenseKeyToLoginUserId(LicenseSnapshot snapshot)
        {
            string loginUserId = Globals.RevitLoginUserId ?? string.Empty;

            if (string.IsNullOrWhiteSpace(loginUserId))
            {
                DeleteLicenseKey();

                if (snapshot != null)
                {
                    snapshot.LicenseKey = string.Empty;
                }

                Logger.Write("Stored license key could not be reset because no Revit login user ID is available.", LogLevel.Warning);
                return;
            }

            SaveLicenseKey(loginUserId);

            if (snapshot != null)
            {
                snapshot.LicenseKey = loginUserId;
            }

            Logger.Write("Stored license key reset to Revit login user ID.");
        }

        /// <summary>
        /// Blank keys are ignored, so this never clears the stored key; DeleteLicenseKey does that.
        /// </summary>
        private static void SaveLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return;
            }

            _secrets.SaveLicenseKey(licenseKey);
        }

        /// <summary>
        /// Persists first, then updates the in-memory cache, so the next LoadStoredBearerToken
        /// keeps using this value.
        /// </summary>
        private static void SaveBearerToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            _secrets.SaveBearerToken(token);

            lock (_stateLock)
            {
                _bearerToken = token;
            }
        }

        private static void DeleteBearerToken()
        {
            _secrets.DeleteBearerTokenIfExists();

            lock (_stateLock)
            {
                _bearerToken = null;
            }
        }

        private static void DeleteLicenseKey()
        {
            _secrets.DeleteLicenseKeyIfExists();
            Logger.Write("Stored license key deleted because the server no longer knows this license.");
        }

        /// <summary>
        /// Restores the started flags and the snapshot from a session dictionary. A missing or
        /// empty snapshot entry gives a fresh Unknown snapshot. TypeNameHandling.None makes
        /// Json.NET ignore type names in the JSON. If the JSON is "null", the snapshot becomes null
        /// and the feature queries return false.
        /// </summary>
        internal static void RestoreSession(IDictionary<string, string> session)
        {
            lock (_stateLock)
            {
                _initialSnapshotCreationStarted = ReadFlag(session, InitialCheckKey);
                _startupUpdateCheckStarted = ReadFlag(session, UpdateCheckKey);
                _snapshot = session.TryGetValue(SnapshotKey, out var json) && !string.IsNullOrEmpty(json)
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<LicenseSnapshot>(
                        json,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None
                        })
                    : new LicenseSnapshot();
                _isActive = _snapshot?.IsActive ?? false;
            }
        }

        internal static void CaptureSession(IDictionary<string, string> session)
        {
            lock (_stateLock)
            {
                // Booleans are stored with ToString() as "True" or "False", the exact form
                // ReadFlag checks against bool.TrueString.
                session[SnapshotKey] = Newtonsoft.Json.JsonConvert.SerializeObject(_snapshot);
                session[InitialCheckKey] = _initialSnapshotCreationStarted.ToString();
                session[UpdateCheckKey] = _startupUpdateCheckStarted.ToString();
            }
        }

        private static bool ReadFlag(IDictionary<string, string> session, string key)
        {
            // A missing key or any value other than "True" (for example "true") reads as false.
            return session.TryGetValue(key, out string value) && value == bool.TrueString;
        }

        /// <summary>
        /// Only the active flag and the feature map matter here; changes in expiry, seats or tokens
        /// do not refresh the ribbon. Example: {A:true} against {A:true, B:false} differs in count
        /// and returns true. A map with the same count but a different key is caught by the lookup.
        /// </summary>
        internal static bool HasUiRelevantLicenseStateChanged(LicenseSnapshot oldSnapshot, LicenseSnapshot newSnapshot)
        {
            if (oldSnapshot == null && newSnapshot == null)
            {
                return false;
            }

            if (oldSnapshot == null || newSnapshot == null)
            {
                return true;
            }

            if (oldSnapshot.IsActive != newSnapshot.IsActive)
            {
                return true;
            }

            Dictionary<string, bool> oldFeatures = oldSnapshot.Features;
            Dictionary<string, bool> newFeatures = newSnapshot.Features;

            if (oldFeatures == null && newFeatures == null)
            {
                return false;
            }

            if (oldFeatures == null || newFeatures == null)
            {
                return true;
            }

            if (oldFeatures.Count != newFeatures.Count)
            {
                return true;
            }

            foreach (KeyValuePair<string, bool> oldFeature in oldFeatures)
            {
                if (!newFeatures.TryGetValue(oldFeature.Key, out bool newEnabled))
                {
                    return true;
                }

                if (oldFeature.Value != newEnabled)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region ReturnValues

        /// <summary>
        /// What the update prompt shows and what the skip link needs. LatestVersion holds the
        /// version that was chosen, which may be the mandatory one.
        /// </summary>
        private sealed class InstallerUpdateInfo
        {
            public bool IsMandatory { get; set; }
            public bool CanSkipRelease { get; set; }
            public string CurrentVersion { get; set; }
            public string LatestVersion { get; set; }
            public string Changelog { get; set; } = string.Empty;
        }

        /// <summary>
        /// Failed marks an unsuccessful server answer. Failed false with no UpdateInfo means there
        /// is nothing to offer.
        /// </summary>
        private sealed class InstallerUpdateCheckResult
        {
            public bool Failed { get; set; }
            public InstallerUpdateInfo UpdateInfo { get; set; }
        }

        /// <summary>
        /// License state shared with callers and serialized into the session. Several properties
        /// are aliases that read or write the same backing data.
        /// </summary>
        public sealed class LicenseSnapshot
        {
            public LicenseState Status { get; set; }

            /// <summary>
            /// Only Valid and Trial count as active; every other status hides features.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    return Status == LicenseState.Valid
                        || Status == LicenseState.Trial;
                }
            }

            public string LicenseKey { get; set; } = string.Empty;
            public string UserIdentifier { get; set; } = string.Empty;
            public string UserName { get; set; } = string.Empty;
            public string MachineIdentifier { get; set; } = string.Empty;
            /// <summary>
            /// Filled with the add-in version when the object is created, including during
            /// deserialization before JSON values are applied.
            /// </summary>
            public string AppVersion { get; set; } = Globals.AddinVersionNumber;
            public string LicenseType { get; set; } = string.Empty;
            public string LicenseStatus { get; set; } = string.Empty;
            public string ExpiresOn { get; set; } = string.Empty;
            /// <summary>
            /// Only the type "single", in any case, counts as user-based. An empty type is not
            /// user-based.
            /// </summary>
            public bool IsUserBased
            {
                get
                {
                    return string.Equals(LicenseType, "single", StringComparison.OrdinalIgnoreCase);
                }
            }

            /// <summary>
            /// Alias of ExpiresOn; assigning null stores an empty string.
            /// </summary>
            public string ExpiresAt
            {
                get
                {
                    return ExpiresOn;
                }
                set
                {
                    ExpiresOn = value ?? string.Empty;
                }
            }

            public int MaxSeats { get; set; }
            public int UsedSeats { get; set; }

            /// <summary>
            /// Zero or fewer max seats means unlimited and yields int.MaxValue. Otherwise the
            /// result never goes below zero: 5 max with 7 used gives 0.
            /// </summary>
            public int FreeSeats
            {
                get
                {
                    if (MaxSeats > 0)
                    {
                        return Math.Max(0, MaxSeats - UsedSeats);
                    }

                    return int.MaxValue;
                }
            }
            public List<string> SeatUsers { get; set; } = new List<string>();

            /// <summary>
            /// The setter writes MaxSeats directly, so setting 0 and then reading returns
            /// int.MaxValue.
            /// </summary>
            public int TotalLicenses
            {
                get
                {
                    if (MaxSeats > 0)
                    {
                        return MaxSeats;
                    }

                    return int.MaxValue;
                }
                set
                {
                    MaxSeats = value;
                }
            }

            public int FreeLicenses => FreeSeats;

            /// <summary>
            /// True for the same MaxSeats values that make FreeSeats and TotalLicenses return
            /// int.MaxValue.
            /// </summary>
            public bool IsUnlimitedActivations => MaxSeats <= 0;

            /// <summary>
            /// Alias of SeatUsers; assigning null stores an empty list.
            /// </summary>
            public List<string> ActiveUsers
            {
                get
                {
                    return SeatUsers;
                }
                set
                {
                    SeatUsers = value ?? new List<string>();
                }
            }
            public bool TrialAvailable { get; set; }
            public int TrialDays { get; set; }
            public string AccessToken { get; set; } = string.Empty;
            public string TokenExpiresAt { get; set; } = string.Empty;

            public string TrialReason { get; set; } = string.Empty;
            /// <summary>
            /// Feature flags read by IsFeatureAvailable and GetAvailableFeatures and compared by
            /// HasUiRelevantLicenseStateChanged.
            /// </summary>
            public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>();
            public int HttpStatusCode { get; set; }
            public string ServerCode { get; set; } = string.Empty;
            public string ServerMessage { get; set; } = string.Empty;
        }

        /// <summary>
        /// Unknown is the zero value, so a snapshot without an explicit status is inactive.
        /// </summary>
        public enum LicenseState
        {
            Unknown,
            Valid,
            Trial,
            Inactive,
            Expired,
            NoMoreSeats
        }
        #endregion
    }
}
