/*
 * Replaces the content of Revit's Home container with the add-in's start page and puts the
 * original content back on request or when the setting is switched off. Start and Stop create and
 * clear a set of static fields that every other member reads, and IsEnabled follows them. OnIdling
 * installs the page once the container exists and reopens it when the last document closes. Work
 * that needs the Revit API (opening models with link, workset, detach or audit choices, repairing
 * a central path, posting commands) is queued by Run and drained by ActionHandler on the API
 * thread. Recent-file writes, cloud listing and publishing run on background tasks and report back
 * through the view's dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using Settings = telretia.Core.Settings.Settings;
using UIFramework;
using static telretia.Core.StringTranslationExtensions;

namespace telretia.Modules.StartPage;

/// <summary>
/// telretia's own Revit home screen, shown in the Revit Home container in place of its
/// original content.
///
/// <para>
/// The container and its original content are captured once Revit has created them, so
/// <see cref="ShowRevitHome"/> can restore the original screen. <see cref="Stop"/> puts it
/// back for good when the setting is switched off.
/// </para>
/// </summary>
internal static class StartPageHost
{
    /// <summary>
    /// True only between Start, which sets _model, and Stop, which clears it; Update uses it to
    /// decide whether anything has to change.
    /// </summary>
    internal static bool IsEnabled => _model != null;

    // Anything that has to touch the API is queued here and runs in Execute.
    private static readonly ConcurrentQueue<Action<UIApplication>> Actions = new ConcurrentQueue<Action<UIApplication>>();

    /// <summary>
    /// Raised by Run so that ActionHandler.Execute drains the queue on the API thread.
    /// </summary>
    private static ExternalEvent _event;
    /// <summary>
    /// The model, view and index are created in Start and set to null in Stop, which is why the
    /// dispatcher callbacks reach the model through null-conditional calls.
    /// </summary>
    private static StartPageViewModel _model;
    private static StartPageView _view;
    private static StartPageIndex _index;
    /// <summary>
    /// Stays null until TryInstall succeeds; ShowStartPage and ShowRevitHome do nothing while it is
    /// null, and OnIdling keeps retrying the install.
    /// </summary>
    private static ModelBrowserContainer _container;
    /// <summary>
    /// Whatever the container showed before the page took over; ShowRevitHome and Stop put it back,
    /// and it can be null when the install went ahead after MaxInstallAttempts.
    /// </summary>
    private static object _originalContent;
    /// <summary>
    /// Counts only idle passes that found the container with empty Content; passes with no
    /// container at all are not counted.
    /// </summary>
    private static int _installAttempts;
    /// <summary>
    /// Set while the user has chosen Revit's own Home, so closing the last document does not push
    /// the start page back up.
    /// </summary>
    private static bool _showsRevitHome;
    /// <summary>
    /// Whether the previous idle pass saw an active document; comparing it with the current pass
    /// detects the moment the last document closes.
    /// </summary>
    private static bool _hadDocument;

    /// <summary>
    /// Trace: Content stays null, so passes 1 to 19 raise _installAttempts to 1 to 19 and return,
    /// and on pass 20 the count reaches 20, the test fails and the page is installed.
    /// </summary>
    private const int MaxInstallAttempts = 20;

    /// <summary>
    /// Compares the setting with the current state, so calling it again with an unchanged setting
    /// does nothing.
    /// </summary>
    internal static void Update()
    {
        bool enabled = Settings.ModuleStartPageActive.Value;

        if (enabled && !IsEnabled)
        {
            Start();
        }
        else if (!enabled && IsEnabled)
        {
            Stop();
        }
    }

    private static void Start()
    {
        // The event exists before anything can call Run, and the view exists before the index
        // handlers, which post to its dispatcher.
        _event = ExternalEvent.Create(new ActionHandler());
        _model = new StartPageViewModel();
        _view = new StartPageView { DataContext = _model };
        _index = new StartPageIndex();
        // Index notifications are posted to the view's dispatcher, so the model is only updated on
        // the UI thread; the null check covers callbacks that arrive after Stop.
        _index.Updated += index => _view.Dispatcher.BeginInvoke(new Action(() => _model?.SetIndex(index)));
        _index.ScanningChanged += scanning => _view.Dispatcher.BeginInvoke(new Action(() => _model?.SetIndexScanning(scanning)));
        _index.InfoRead += entries => _view.Dispatcher.BeginInvoke(new Action(() => _model?.ApplyInfo(entries)));
        // The model's requests for file info go straight to the index, which moves those entries
        // forward in its queue.
        _model.InfoRequested += _index.Prioritize;
        _index.Start();
        _model.Load();
        // Needs _model, so it has to run after the model is created and loaded.
        RefreshCloud();

        Logger.Write("Start page enabled.", Core.LogLevel.Info);
    }

    internal static void Stop()
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            // The original content is only restored while the start page is showing; after
            // ShowRevitHome it is already back in place.
            if (_container != null && _container.Content == _view)
            {
                _container.Content = _originalContent;
                _container.SetValue(ModelBrowserContainer.IsOpenProperty, false);
            }
        }
        catch (Exception ex)
        {
            Logger.Write("Restoring the Revit Home content failed.", Core.LogLevel.Error);
            Logger.Write(ex, Core.LogLevel.Error);
        }

        _model.Close();
        _index.Dispose();
        _event.Dispose();

        // Actions still queued are dropped, so none of them runs after the fields below are
        // cleared.
        while (Actions.TryDequeue(out _)) { }

        // Clearing _model makes IsEnabled false, so a later Update with the setting on runs Start
        // again. _hadDocument is left as it is.
        _model = null;
        _view = null;
        _index = null;
        _event = null;
        _container = null;
        _originalContent = null;
        _installAttempts = 0;
        _showsRevitHome = false;

        Logger.Write("Start page disabled.", Core.LogLevel.Info);
    }

    internal static void OnIdling(UIApplication application)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Only the active UI document counts; documents open in the background do not keep the
        // page closed.
        bool hasDocument = application.ActiveUIDocument != null;

        // Until the container is captured, each idle pass tries the install and nothing else
        // happens.
        if (_container == null)
        {
            TryInstall(hasDocument);
        }
        else if (_hadDocument && !hasDocument && !_showsRevitHome)
        {
            // The last document was closed, so the page goes back up.
            SetOpen(true);
        }

        // Stored after the check, so the close of the last document triggers SetOpen only once.
        _hadDocument = hasDocument;
    }

    // The container's Content may still be empty when it first appears; after
    // MaxInstallAttempts tries the page is installed anyway.
    private static void TryInstall(bool hasDocument)
    {
        // Either the main window or its container can still be missing early on; both cases leave
        // container null and the pass returns.
        ModelBrowserContainer container = MainWindow.getMainWnd()?.getModelBrowserContainer();

        // && binds tighter than ||, so this returns when there is no container, or when Content is
        // still empty and the try limit has not been reached; a filled container installs at once.
        if (container == null || container.Content == null && ++_installAttempts < MaxInstallAttempts)
        {
            return;
        }

        _container = container;
        _originalContent = container.Content;
        container.Content = _view;

        // With a document already open the page is installed but stays closed until the last
        // document closes.
        if (!hasDocument)
        {
            SetOpen(true);
        }

        Logger.Write($"Start page installed in the Revit Home container. Original content: {_originalContent?.GetType().Name ?? "none"}.", Core.LogLevel.Info);
    }

    internal static void ShowStartPage()
    {
        if (_container == null)
        {
            return;
        }

        // Clearing the flag lets OnIdling reopen the page the next time the last document closes.
        _showsRevitHome = false;
        _container.Content = _view;
        SetOpen(true);
    }

    internal static void ShowRevitHome()
    {
        if (_container == null)
        {
            return;
        }

        // Keeps OnIdling from reopening the start page over Revit's Home while the user is on it.
        _showsRevitHome = true;
        _container.Content = _originalContent;
        SetOpen(true);
    }

    private static void SetOpen(bool open)
    {
        _container.SetValue(ModelBrowserContainer.IsOpenProperty, open);
    }

    // ---- Recent files ----

    /// <summary>
    /// Records an opened document in the recent files. Linked documents are left out, and
    /// so are documents without a path - new projects that were never saved.
    /// </summary>
    internal static void RecordOpened(Document document)
    {
        // The document must not be null; IsLinked is read before anything else.
        if (!IsEnabled || document.IsLinked)
        {
            return;
        }

        StartPageEntry entry = CreateEntry(document);

        if (entry == null)
        {
            return;
        }

        // The store write and the reload of the recent list run off the API thread; any failure is
        // only logged, and the reload is posted to the UI dispatcher.
        TelretiaRuntime.Track(Task.Run(() =>
        {
            try
            {
                StartPageStore.AddRecent(entry);
                _view?.Dispatcher.BeginInvoke(new Action(() => _model?.LoadRecent()));
            }
            catch (Exception ex)
            {
                Logger.Write("Start page could not update the recent files.", Core.LogLevel.Error);
                Logger.Write(ex, Core.LogLevel.Error);
            }
        }));
    }

    private static StartPageEntry CreateEntry(Document document)
    {
        // Cloud entries are keyed by model GUID and keep region, project and model GUIDs so that
        // OpenEntry can rebuild the cloud path; the title gets ".rvt" appended for display.
        if (document.IsModelInCloud)
        {
            ModelPath path = document.GetCloudModelPath();

            return new StartPageEntry
            {
                Key = StartPageEntry.CloudKey(path.GetModelGUID()),
                Name = document.Title + ".rvt",
                Location = ModelPathUtils.ConvertModelPathToUserVisiblePath(path),
                Region = path.Region,
                ProjectGuid = path.GetProjectGUID(),
                ModelGuid = path.GetModelGUID(),
                RevitVersion = StartPageStore.CurrentVersion,
                Workshared = document.IsWorkshared,
                Modified = DateTime.Now,
            };
        }

        // A document with no path is one that was never saved.
        string filePath = StartPagePaths.Mapped(document.IsWorkshared
            ? ModelPathUtils.ConvertModelPathToUserVisiblePath(document.GetWorksharingCentralModelPath())
            : document.PathName);

        // Empty or relative paths get no entry, so unsaved documents are not recorded. Workshared
        // documents are recorded under their central path, so every local copy of one central
        // shares a single entry.
        if (string.IsNullOrEmpty(filePath) || !Path.IsPathRooted(filePath))
        {
            return null;
        }

        return new StartPageEntry
        {
            Key = StartPageEntry.FileKey(filePath),
            Name = Path.GetFileName(filePath),
            Location = Path.GetDirectoryName(filePath),
            Path = filePath,
            RevitVersion = StartPageStore.CurrentVersion,
            Workshared = document.IsWorkshared,
            Modified = DateTime.Now,
        };
    }

    // ---- Cloud ----

    internal static void RefreshCloud()
    {
        // A missing or unreadable sign-in leaves the cloud section signed out and starts no
        // request.
        string token = TryGetAccessToken();

        if (token == null)
        {
            _model.SetCloudSignedOut();
            return;
        }

        _model.SetCloudLoading();
        // Captured so the callback updates the model that asked, whatever _model holds by the time
        // the load ends.
        StartPageViewModel model = _model;

        TelretiaRuntime.Track(Task.Run(async () =>
        {
            StartPageCloudCatalog catalog = null;

            try
            {
                // On a failure catalog stays null and SetCloud still receives it; a cancellation
                // requested by the runtime returns without touching the view.
                catalog = await StartPageCloud.LoadAsync(token, TelretiaRuntime.Cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (TelretiaRuntime.Cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Logger.Write("Start page cloud list could not be loaded.", Core.LogLevel.Error);
                Logger.Write(ex, Core.LogLevel.Error);
            }

            _view?.Dispatcher.BeginInvoke(new Action(() => model.SetCloud(catalog)));
        }));
    }

    /// <summary>
    /// Any exception while reading the sign-in counts as signed out; it is logged as a warning and
    /// null is returned.
    /// </summary>
    private static string TryGetAccessToken()
    {
        try
        {
            return StartPageCloud.GetAccessToken();
        }
        catch (Exception ex)
        {
            Logger.Write("Reading the Revit sign-in for the start page failed.", Core.LogLevel.Warning);
            Logger.Write(ex, Core.LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// Returns null both when signed out and when the request fails, so callers cannot tell the two
    /// apart.
    /// </summary>
    internal static async Task<List<StartPageCloudFolder>> GetCloudSubfoldersAsync(string projectId, string folderId)
    {
        string token = TryGetAccessToken();

        if (token == null)
        {
            return null;
        }

        try
        {
            // Task.Run unwraps the async call into Task<List<...>>; it is awaited without
            // ConfigureAwait(false), so the rest continues on the caller's context.
            return await TelretiaRuntime.Track(Task.Run(() =>
                StartPageCloud.GetSubfoldersAsync(token, projectId, folderId, TelretiaRuntime.Cancellation)));
        }
        catch (Exception ex)
        {
            Logger.Write("Start page could not read a cloud folder.", Core.LogLevel.Warning);
            Logger.Write(ex, Core.LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// When signed out the user gets a warning at once. Otherwise the request runs in the
    /// background: success shows a started toast, and errors other than cancellation are logged and
    /// shown.
    /// </summary>
    internal static void Publish(StartPageEntry entry, bool withoutLinks)
    {
        string token = TryGetAccessToken();

        if (token == null)
        {
            ToastService.Show("StartPage_Title".Translate(), "StartPage_CloudSignedOut".Translate(), 10, ToastKind.Warning);
            return;
        }

        TelretiaRuntime.Track(Task.Run(async () =>
        {
            try
            {
                await StartPageCloud.PublishAsync(token, entry, withoutLinks, TelretiaRuntime.Cancellation).ConfigureAwait(false);
                ToastService.Show("StartPage_Title".Translate(), "StartPage_PublishStarted".Translate(entry.Name), 10, ToastKind.Information);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Write($"Start page could not publish '{entry.Name}'.", Core.LogLevel.Error);
                Logger.Write(ex, Core.LogLevel.Error);
                ToastService.Show("StartPage_Title".Translate(), "StartPage_PublishFailed".Translate(entry.Name), 10, ToastKind.Error);
            }
        }));
    }

    /// <summary>
    /// Does nothing while the page is disabled.
    /// </summary>
    internal static void RefreshIndex() => _index?.RequestScan();

    // ---- Opening ----

    /// <summary>
    /// Queues an open on the API thread.
    /// </summary>
    internal static void Open(StartPageEntry entry, StartPageOpenMode mode = StartPageOpenMode.Default)
    {
        // A file from a newer release is never opened.
        if (entry.VersionState == StartPageVersionState.Newer)
        {
            return;
        }

        // The entry and mode are captured and used later, when Execute runs the action on the API
        // thread.
        Run(application => OpenEntry(application, entry, mode));
    }

    /// <summary>
    /// Writes a corrected central path into the file. Queued because the open documents
    /// have to be checked first.
    /// </summary>
    internal static void RepairCentral(StartPageEntry entry, string central)
    {
        Run(application => RepairCentralEntry(application, entry, central));
    }

    internal static void PostCommand(string commandName)
    {
        // Goes through the same queue, because the UIApplication is only available inside Execute.
        Run(application => application.PostCommand(RevitCommandId.LookupCommandId(commandName)));
    }

    private static void Run(Action<UIApplication> action)
    {
        // Enqueued before Raise so the handler finds the action. If the raise is refused, the
        // action stays queued and runs on the next accepted raise, or is dropped by Stop.
        Actions.Enqueue(action);
        ExternalEventRequest request = _event.Raise();

        if (request is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
        {
            Logger.Write($"Start page action was not queued: {request}.", Core.LogLevel.Warning);
        }
    }

    private static void OpenEntry(UIApplication application, StartPageEntry entry, StartPageOpenMode mode)
    {
        Logger.Write($"Start page opens {(entry.IsCloud ? "cloud model" : "file")} '{entry.Name}' ({mode}).", Core.LogLevel.Info);

        try
        {
            ModelPath path;
            // Cloud entries keep these defaults: workshared, so the workset and detach modes
            // apply, and not central, so no local copy is made.
            bool workshared = true;
            bool central = false;

            if (entry.IsCloud)
            {
                path = ModelPathUtils.ConvertCloudGUIDsToCloudPath(entry.Region, entry.ProjectGuid, entry.ModelGuid);
            }
            else
            {
                if (!File.Exists(entry.Path))
                {
                    ToastService.Show("StartPage_Title".Translate(), "StartPage_FileMissing".Translate(entry.Path), 10, ToastKind.Warning);
                    return;
                }

                path = ModelPathUtils.ConvertUserVisiblePathToModelPath(entry.Path);

                using BasicFileInfo info = BasicFileInfo.Extract(entry.Path);
                workshared = info.IsWorkshared;
                central = info.IsWorkshared && info.IsCentral;
            }

            // Links are loaded or unloaded on the opened document itself.
            List<StartPageLink> selection = null;

            if (mode == StartPageOpenMode.SelectLinks)
            {
                // null means the dialog was dismissed and the open is abandoned. An empty list
                // means the file has no links; the open goes on, and ApplyLinks then loads any
                // links it finds, because unmatched links default to loading.
                selection = SelectLinks(entry, path);

                if (selection == null)
                {
                    return;
                }
            }

            OpenOptions options = new OpenOptions
            {
                Audit = mode == StartPageOpenMode.Audit,
            };

            // Detached mode only detaches workshared files; a non-workshared file opens normally.
            bool detach = workshared && mode == StartPageOpenMode.Detached;

            if (detach)
            {
                options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
            }

            // When links were chosen, all of them are skipped on open, and ApplyLinks loads the
            // chosen ones afterwards.
            if (mode == StartPageOpenMode.WithoutLinks || selection != null)
            {
                options.SkipLinks();
            }

            // The chosen worksets travel as the open configuration, so the model comes up
            // with exactly that selection.
            if (workshared && mode is StartPageOpenMode.SelectWorksets or StartPageOpenMode.EditableWorksets
                or StartPageOpenMode.AllWorksets or StartPageOpenMode.LastViewedWorksets)
            {
                WorksetConfiguration configuration = CreateWorksets(application, path, entry.Name, mode);

                if (configuration == null)
                {
                    // A dismissed workset dialog abandons the open.
                    return;
                }

                options.SetOpenWorksetsConfiguration(configuration);
            }

            // A detached open reads the central file directly, so no local copy is made.
            if (central && !detach)
            {
                // A central file is opened through a local copy.
                path = CreateLocal(application, entry.Path, path);
            }

            UIDocument uiDocument = application.OpenAndActivateDocument(path, options, false);

            if (selection != null)
            {
                // Runs in the same Execute call, right after the open, against the document that
                // was just activated.
                ApplyLinks(uiDocument.Document, selection, entry.Name);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // A dialog the user dismissed - nothing here has gone wrong.
            Logger.Write("Opening from the start page was cancelled.", Core.LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.Write($"Start page could not open '{entry.Name}'.", Core.LogLevel.Error);
            Logger.Write(ex, Core.LogLevel.Error);
            ToastService.Show("StartPage_Title".Translate(), "StartPage_OpenFailed".Translate(entry.Name), 10, ToastKind.Error);
        }
    }

    // A file that is open in Revit is not written; the user is told to close it first.
    private static void RepairCentralEntry(UIApplication application, StartPageEntry entry, string central)
    {
        // The corrected central path is the UNC form of the file's own path, so the file becomes
        // its own central.
        string newPath = StartPagePaths.Unc(entry.Path);

        Logger.Write($"Start page corrects the central path of '{entry.Name}'.", Core.LogLevel.Info);

        try
        {
            // Every document Revit holds is checked, linked ones included; paths are mapped first
            // and compared without regard to case.
            bool active = application.Application.Documents
                .Cast<Document>()
                .Any(document => string.Equals(StartPagePaths.Mapped(document.PathName), entry.Path, StringComparison.OrdinalIgnoreCase));

            if (active)
            {
                ToastService.Show("StartPage_Title".Translate(), "StartPage_CentralRepairOpen".Translate(entry.Name), 10, ToastKind.Warning);
                return;
            }

            // After the write, the folder view is refreshed on the UI dispatcher and the index is
            // asked to rescan, so the new central path shows up.
            RevitFileStorage.WriteCentralPath(entry.Path, central, newPath);

            Logger.Write($"Start page set the central path of '{entry.Name}' to '{newPath}'.", Core.LogLevel.Info);
            ToastService.Show("StartPage_Title".Translate(), "StartPage_CentralRepaired".Translate(entry.Name, newPath), 10, ToastKind.Information);
            _view?.Dispatcher.BeginInvoke(new Action(() => _model?.RefreshFolder()));
            _index?.RequestScan();
        }
        catch (Exception ex)
        {
            Logger.Write($"Start page could not repair the central path of '{entry.Name}'.", Core.LogLevel.Error);
            Logger.Write(ex, Core.LogLevel.Error);
            // The failure toast stays up for 15 seconds, against 10 for the other messages.
            ToastService.Show("StartPage_Title".Translate(), "StartPage_CentralRepairFailed".Translate(entry.Name), 15, ToastKind.Error);
        }
    }

    // ---- Links ----

    /// <summary>
    /// The linked models are read from the file's transmission data, without opening it.
    /// The last choice is applied to the file's own links (see
    /// <see cref="StartPageStore.ReadLinks"/>); <c>null</c> means the dialog was dismissed.
    /// </summary>
    private static List<StartPageLink> SelectLinks(StartPageEntry entry, ModelPath path)
    {
        // Choices stored earlier under the entry's key are merged with the links found in the
        // file.
        List<StartPageLink> links = ReadFileLinks(path, StartPageStore.ReadLinks(entry.Key));

        if (links.Count == 0)
        {
            ToastService.Show("StartPage_Title".Translate(), "StartPage_LinksNone".Translate(entry.Name), 10, ToastKind.Information);
            // An empty list rather than null, so OpenEntry goes on opening without a dialog.
            return links;
        }

        // Each item is offered as name, value and initial check, with the check taken from the
        // link's current Load flag.
        List<StartPageLink> selected = StartPageSelectionWindow.Select(
            "StartPage_LinksTitle".Translate(entry.Name),
            links.Select(link => (link.Name, link, link.Load)));

        if (selected == null)
        {
            return null;
        }

        foreach (StartPageLink link in links)
        {
            // Every link is kept in the list; only its Load flag changes, set by whether the
            // dialog returned it.
            link.Load = selected.Contains(link);
        }

        // Saved under the entry key, so the next dialog for this file starts from this choice.
        StartPageStore.SaveLinks(entry.Key, links);
        Logger.Write($"Start page link selection for '{entry.Name}': {selected.Count} of {links.Count} links load.", Core.LogLevel.Info);
        return links;
    }

    private static List<StartPageLink> ReadFileLinks(ModelPath path, List<StartPageLink> known)
    {
        TransmissionData data = TransmissionData.ReadTransmissionData(path);

        if (data == null)
        {
            // With no transmission data the file counts as having no links.
            return new List<StartPageLink>();
        }

        List<StartPageLink> links = new List<StartPageLink>();

        foreach (ElementId id in data.GetAllExternalFileReferenceIds())
        {
            ExternalFileReference reference = data.GetLastSavedReferenceData(id);

            // Revit links only.
            if (reference.ExternalFileReferenceType != ExternalFileReferenceType.RevitLink)
            {
                continue;
            }

            StartPageLink link = CreateLink(reference);
            // A stored choice wins; otherwise a link is preset to load unless its last saved
            // status was NotLoaded. Example: a new link saved as loaded gets Load = true.
            link.Load = known?.FirstOrDefault(link.Matches)?.Load
                ?? reference.GetLinkedFileStatus() != LinkedFileStatus.NotLoaded;
            links.Add(link);
        }

        return links;
    }

    private static StartPageLink CreateLink(ExternalFileReference reference)
    {
        string path = ModelPathUtils.ConvertModelPathToUserVisiblePath(reference.GetAbsolutePath());
        return new StartPageLink { Name = Path.GetFileName(path), Path = path };
    }

    private static List<(RevitLinkType Type, StartPageLink Link)> GetLinks(Document document)
    {
        // Only top-level link types with an external file reference are returned, each paired with
        // a link built the same way as in ReadFileLinks so that Matches can compare them.
        return new FilteredElementCollector(document)
            .OfClass(typeof(RevitLinkType))
            .Cast<RevitLinkType>()
            .Where(type => !type.IsNestedLink && ExternalFileUtils.IsExternalFileReference(document, type.Id))
            .Select(type => (type, CreateLink(ExternalFileUtils.GetExternalFileReference(document, type.Id))))
            .ToList();
    }

    // Calls back into the API per link, so it stays on the API thread alongside the open.
    private static void ApplyLinks(Document document, List<StartPageLink> selection, string name)
    {
        int loaded = 0;
        int unloaded = 0;
        List<string> failures = new List<string>();

        foreach ((RevitLinkType type, StartPageLink link) in GetLinks(document))
        {
            // Links that match nothing in the selection default to loading.
            bool load = selection.FirstOrDefault(link.Matches)?.Load ?? true;

            // Links already in the requested state are skipped and not counted.
            if (load == RevitLinkType.IsLoaded(document, type.Id))
            {
                continue;
            }

            try
            {
                if (!load)
                {
                    // Workshared documents use UnloadLocally, and all others use Unload.
                    if (document.IsWorkshared)
                    {
                        type.UnloadLocally(null);
                    }
                    else
                    {
                        type.Unload(null);
                    }

                    unloaded++;
                }
                else if (LinkLoadResult.IsCodeSuccess(type.Load().LoadResult))
                {
                    loaded++;
                }
                else
                {
                    failures.Add(link.Name);
                }
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                Logger.Write($"Start page could not {(load ? "load" : "unload")} the link '{link.Name}'.", Core.LogLevel.Warning);
                Logger.Write(ex, Core.LogLevel.Warning);
                failures.Add(link.Name);
            }
        }

        Logger.Write($"Start page applied the link selection to '{name}': {loaded} loaded, {unloaded} unloaded, {failures.Count} failed.", Core.LogLevel.Info);

        // Failed link names are listed together in one warning toast.
        if (failures.Count > 0)
        {
            ToastService.Show(
                "StartPage_Title".Translate(),
                "StartPage_LinksFailed".Translate(name, string.Join(", ", failures)),
                15,
                ToastKind.Warning);
        }
    }

    // ---- Worksets ----

    /// <summary>
    /// Open-all and open-last-viewed use Revit's own options.
    /// <see cref="StartPageOpenMode.EditableWorksets"/> opens the worksets the user owns,
    /// <see cref="StartPageOpenMode.SelectWorksets"/> lets the user pick them; both become
    /// an explicit <see cref="WorksetConfiguration"/>. <c>null</c> means the dialog was
    /// dismissed.
    /// </summary>
    private static WorksetConfiguration CreateWorksets(UIApplication application, ModelPath path, string name, StartPageOpenMode mode)
    {
        if (mode == StartPageOpenMode.AllWorksets)
        {
            return new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
        }

        if (mode == StartPageOpenMode.LastViewedWorksets)
        {
            return new WorksetConfiguration(WorksetConfigurationOption.OpenLastViewed);
        }

        // Workset info is read from the model path without opening the model.
        IList<WorksetPreview> previews = WorksharingUtils.GetUserWorksetInfo(path);

        // Editable keeps worksets whose owner matches the current Revit username, ignoring case;
        // Select offers every workset pre-checked, with the owner added to the label when there is
        // one.
        IList<WorksetId> worksets = mode == StartPageOpenMode.EditableWorksets
            ? previews
                .Where(preview => string.Equals(preview.Owner, application.Application.Username, StringComparison.OrdinalIgnoreCase))
                .Select(preview => preview.Id)
                .ToList()
            : StartPageSelectionWindow.Select(
                "StartPage_WorksetsTitle".Translate(name),
                previews.Select(preview => (
                    string.IsNullOrEmpty(preview.Owner) ? preview.Name : $"{preview.Name}  ({preview.Owner})",
                    preview.Id,
                    true)));

        // Only the dialog can produce null; the editable branch always yields a list.
        if (worksets == null)
        {
            return null;
        }

        // Starts with all worksets closed and opens only the chosen ones. Example: a user who owns
        // no worksets gets an empty list, so the model opens with all user worksets closed.
        WorksetConfiguration configuration = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);

        if (worksets.Count > 0)
        {
            configuration.Open(worksets);
        }

        return configuration;
    }

    private static ModelPath CreateLocal(UIApplication application, string centralPath, ModelPath central)
    {
        // The local copy goes in the user's Documents folder as the central's name plus "_" plus
        // the Revit username.
        string baseName = $"{Path.GetFileNameWithoutExtension(centralPath)}_{application.Application.Username}";
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        string localPath = Path.Combine(folder, $"{baseName}.rvt");

        // An existing local is never overwritten; a timestamp in yyyyMMdd_HHmmss form is appended
        // instead.
        if (File.Exists(localPath))
        {
            localPath = Path.Combine(folder, $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}.rvt");
        }

        ModelPath local = ModelPathUtils.ConvertUserVisiblePathToModelPath(localPath);
        // Creates the local copy from the central, and the caller opens the returned path in place
        // of the central.
        WorksharingUtils.CreateNewLocal(central, local);

        Logger.Write($"Start page created a local copy of a central model: {localPath}", Core.LogLevel.Info);
        return local;
    }

    private sealed class ActionHandler : IExternalEventHandler
    {
        public string GetName() => nameof(StartPageHost);

        /// <summary>
        /// When EnterOperation returns null, nothing is drained, and queued actions wait for the
        /// next raise.
        /// </summary>
        public void Execute(UIApplication application)
        {
            using IDisposable operation = TelretiaRuntime.EnterOperation();

            if (operation == null)
            {
                return;
            }

            // Drains until the queue is empty, including actions queued while others run; one
            // action's failure is logged and does not stop the rest.
            while (Actions.TryDequeue(out Action<UIApplication> action))
            {
                try
                {
                    action.Invoke(application);
                }
                catch (Exception ex)
                {
                    Logger.Write("Start page action failed.", Core.LogLevel.Error);
                    Logger.Write(ex, Core.LogLevel.Error);
                }
            }
        }
    }
}
