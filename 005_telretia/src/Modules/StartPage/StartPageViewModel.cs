/*
 * The start page's state behind StartPageView: three sections (0 overview, 1 cloud, 2 folders),
 * the folder shown in a section with back/forward history and breadcrumbs, a search over every
 * known file, the favourites in rows, the recent files and folders with their click heat, and the
 * status lines of the cloud list and the folder index. Data comes from StartPageStore (recent,
 * favourites, history, folders), the cloud catalog the host hands over, and the folder index;
 * folders not yet in the index are listed from disk and their file facts requested from the index
 * through InfoRequested. Every member runs on the view's thread; listings that touch the disk or
 * the cloud run as tasks and come back to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using telretia.Core;
using telretia.Core.Settings;

namespace telretia.Modules.StartPage
{
    public sealed class StartPageViewModel : StartPageObservable
    {
        /// <summary>
        /// The section numbers are stored in the history and used as indexes into the crumb titles
        /// in UpdateCrumbs, so their values 0, 1 and 2 must keep the order of that title array.
        /// </summary>
        internal const int StartSection = 0;
        internal const int CloudSection = 1;
        internal const int FolderSection = 2;
        /// <summary>
        /// Caps RecentFolders after the folders are ordered by heat, so the eight hottest locations
        /// are the ones shown.
        /// </summary>
        private const int MaxRecentFolders = 8;
        /// <summary>
        /// Applied after the search results are reduced to one entry per key, so a search shows at
        /// most 500 distinct files.
        /// </summary>
        private const int MaxSearchResults = 500;
        /// <summary>
        /// SortBy puts UpGlyph on the sorted column when it is ascending and DownGlyph when it is
        /// descending; every other column gets an empty string.
        /// </summary>
        private const string UpGlyph = "\uE70E";
        private const string DownGlyph = "\uE70D";
        /// <summary>
        /// SortGlyphs holds one entry for each of these keys. Sort switches on the same names, and
        /// any key it does not know sorts by Name.
        /// </summary>
        private static readonly string[] SortKeys = { "Name", "Modified", "Type", "Size", "Version", "Created", "Owner", "ModifiedBy", "PublishStatus", "Published" };

        /// <summary>
        /// The dispatcher of the thread that builds the view model. Preview reads and file watcher
        /// events run on other threads and post their results back through it.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Cancelled by Close; preview tasks check its token before they post an image back.
        /// </summary>
        private readonly CancellationTokenSource _closing = new CancellationTokenSource();
        /// <summary>
        /// Each visited (section, folder) pair in visiting order. _historyIndex points at the one
        /// shown and stays -1 until the first Navigate.
        /// </summary>
        private readonly List<(int Section, StartPageEntry Folder)> _history = new List<(int, StartPageEntry)>();
        /// <summary>
        /// Maps an entry key to the item built for that favourite by the last ReloadFavorites. It
        /// is cleared and refilled on each reload.
        /// </summary>
        private readonly Dictionary<string, StartPageItem> _favoriteItems = new Dictionary<string, StartPageItem>();
        private int _historyIndex = -1;
        private int _section;
        private StartPageEntry _folder;
        private List<StartPageEntry> _favorites = new List<StartPageEntry>();
        /// <summary>
        /// The open history records. Heat levels and the recent folders are both derived from it.
        /// </summary>
        private List<StartPageOpen> _opens = new List<StartPageOpen>();
        private List<string> _folders = new List<string>();
        private StartPageCloudCatalog _catalog = new StartPageCloudCatalog();
        private StartPageIndex.IndexFile _index;
        /// <summary>
        /// The raw entries behind Items from the last listing that finished. A scoped search adds
        /// them to its candidates, and ApplyInfo updates them in place.
        /// </summary>
        private List<StartPageEntry> _listing = new List<StartPageEntry>();
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Incremented at the start of each ShowAsync. A listing writes Items only if its number is
        /// still the newest when it finishes.
        /// </summary>
        private int _listingVersion;
        private bool _showCreate, _showRecentFolders = true, _isDraggingFavorite, _isLoading;
        private bool _searchEverywhere, _searchCloud = true, _searchFolders = true;
        private bool _includeProjects = true, _includeFamilies = true, _includeTemplates = true;
        private bool _cloudSignedOut, _cloudLoading, _cloudFailed, _indexScanning;
        private string _query = string.Empty;
        private string _sortKey = "Name";
        private bool _sortDescending;

        public StartPageViewModel()
        {
            // The create area starts open unless the stored setting says it was collapsed.
            _showCreate = !Settings.StartPageCreateCollapsed.Value;
        }

        /// <summary>
        /// Carries the distinct keys of local files whose facts are pending or missing from the
        /// index, as gathered by RequestInfo. It is not raised for an empty set.
        /// </summary>
        internal event Action<IReadOnlyList<string>> InfoRequested;
        /// <summary>
        /// Raised after SetIndex or ApplyInfo has changed the facts of shown items.
        /// </summary>
        internal event Action InfoRefreshed;

        public ObservableCollection<StartPageItem> Favorites { get; } = new ObservableCollection<StartPageItem>();
        public ObservableCollection<StartPageFavoriteRow> FavoriteRows { get; } = new ObservableCollection<StartPageFavoriteRow>();
        public ObservableCollection<StartPageItem> Recent { get; } = new ObservableCollection<StartPageItem>();
        public ObservableCollection<StartPageItem> RecentFolders { get; } = new ObservableCollection<StartPageItem>();
        public ObservableCollection<StartPageItem> Items { get; } = new ObservableCollection<StartPageItem>();
        public ObservableCollection<StartPageCrumb> Crumbs { get; } = new ObservableCollection<StartPageCrumb>();
        /// <summary>
        /// Starts with an empty glyph for every key. SortBy replaces the whole dictionary and
        /// raises the property name, because changing an entry of this dictionary would not be seen
        /// by bindings.
        /// </summary>
        public Dictionary<string, string> SortGlyphs { get; private set; } = SortKeys.ToDictionary(key => key, key => string.Empty);

        public bool IsStartSection => _section == StartSection;
        public bool IsCloudSection => _section == CloudSection;
        public bool IsFolderSection => _section == FolderSection;
        public bool IsSearching => !string.IsNullOrWhiteSpace(_query);
        public bool ShowStart => IsStartSection && !IsSearching;
        public bool ShowList => !ShowStart;
        public bool IsScoped => _folder != null;
        public bool ShowsFolderContent => _folder != null && !IsSearching;
        public bool ShowFilters => IsSearching || !IsStartSection;
        /// <summary>
        /// The cloud and folder source toggles matter only in an unscoped search, because a scoped
        /// search in Search takes its candidates from the current folder alone.
        /// </summary>
        public bool ShowSourceFilters => IsSearching && (!IsScoped || _searchEverywhere);
        /// <summary>
        /// A folder can be added only on the top list of the folders section, which lists the
        /// stored root folders.
        /// </summary>
        public bool CanAddFolder => IsFolderSection && _folder == null && !IsSearching;
        public bool CanGoBack => _historyIndex > 0;
        /// <summary>
        /// With _historyIndex at -1 (before any navigation) this is false even though the list is
        /// empty.
        /// </summary>
        public bool CanGoForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;
        public bool CanGoUp => _folder != null;
        public bool HasNoFavorites => Favorites.Count == 0;
        public bool HasNoRecent => Recent.Count == 0;
        public bool HasRecentFolders => RecentFolders.Count > 0;
        /// <summary>
        /// Empty-state text shows only where a list is visible and not loading, so a running
        /// listing does not flash "no items".
        /// </summary>
        public bool HasNoItems => ShowList && !IsLoading && Items.Count == 0;

        /// <summary>
        /// Files in the folders section, cloud models in the cloud section, the mixed set anywhere
        /// else and in every search.
        /// </summary>
        public string ColumnSet => IsSearching || IsStartSection ? "Mixed" : IsCloudSection ? "Cloud" : "Files";

        public bool IsLoading
        {
            // In the cloud section the view also counts as loading while the catalog loads with no
            // projects yet. Once cached projects exist, they are shown instead of a spinner.
            get => _isLoading || IsCloudSection && _cloudLoading && _catalog.Projects.Count == 0;
            // Set returns true only on a change. The empty text and the item count depend on the
            // loading state, so they are raised with it.
            private set { if (Set(ref _isLoading, value)) RaiseList(); }
        }

        public string EmptyText
        {
            get
            {
                // Checked in order: search, signed out, failed with no projects, the folders root
                // with no folder, and otherwise an empty folder. For example, a failed cloud load
                // with cached projects falls through to the empty-folder text.
                if (IsSearching) return "StartPage_NoResults".Translate(_query.Trim());
                if (IsCloudSection && _cloudSignedOut) return "StartPage_CloudSignedOut".Translate();
                if (IsCloudSection && _cloudFailed && _catalog.Projects.Count == 0) return "StartPage_CloudFailed".Translate();
                if (IsFolderSection && _folder == null) return "StartPage_NoFolders".Translate();
                return "StartPage_EmptyFolder".Translate();
            }
        }

        /// <summary>
        /// Empty on the overview and while loading, so a partial count is never shown.
        /// </summary>
        public string ItemCountText => ShowList && !IsLoading ? "StartPage_ItemCount".Translate(Items.Count) : string.Empty;

        /// <summary>
        /// Names the folder only while the search stays inside it; with SearchEverywhere on, the
        /// hint says the whole start page is searched.
        /// </summary>
        public string SearchHint => IsScoped && !_searchEverywhere
            ? "StartPage_SearchIn".Translate(_folder.Name)
            : "StartPage_SearchAll".Translate();

        /// <summary>
        /// Signed out wins over loading, loading over failed, and failed over the cache time. With
        /// none of these and no cache time, the status is empty.
        /// </summary>
        public string CloudStatus =>
            _cloudSignedOut ? "StartPage_CloudSignedOut".Translate()
            : _cloudLoading ? "StartPage_CloudLoading".Translate()
            : _cloudFailed ? "StartPage_CloudFailed".Translate()
            : StartPageCloud.CacheTime is DateTime time ? "StartPage_CloudUpdated".Translate(time.ToString("g", CultureInfo.CurrentCulture))
            : string.Empty;

        /// <summary>
        /// A running scan hides the last result. The scan time is kept in UTC and shown in local
        /// time in the current culture's short format.
        /// </summary>
        public string IndexStatus =>
            _indexScanning ? "StartPage_IndexScanning".Translate()
            : _index != null ? "StartPage_IndexUpdated".Translate(_index.Entries.Count, _index.ScanUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))
            : string.Empty;

        public bool ShowCreate { get => _showCreate; set => Set(ref _showCreate, value); }
        public bool ShowRecentFolders { get => _showRecentFolders; set => Set(ref _showRecentFolders, value); }
        public bool IsDraggingFavorite { get => _isDraggingFavorite; set => Set(ref _isDraggingFavorite, value); }

        public string Query
        {
            get => _query;
            set
            {
                // A null query becomes an empty string, so IsSearching stays false. Set returns
                // false when the text is unchanged, so retyping the same value does not list
                // again.
                if (!Set(ref _query, value ?? string.Empty)) return;
                // Going in or out of search changes which panels and filters show, so the layout
                // flags are raised before the new listing starts.
                RaiseLayout();
                RefreshItems();
            }
        }

        /// <summary>
        /// Only SearchEverywhere changes the scope, hint and source filters, so only it raises the
        /// layout; the other toggles just list again.
        /// </summary>
        public bool SearchEverywhere { get => _searchEverywhere; set { if (Set(ref _searchEverywhere, value)) { RaiseLayout(); RefreshItems(); } } }
        public bool SearchCloud { get => _searchCloud; set { if (Set(ref _searchCloud, value)) RefreshItems(); } }
        public bool SearchFolders { get => _searchFolders; set { if (Set(ref _searchFolders, value)) RefreshItems(); } }
        public bool IncludeProjects { get => _includeProjects; set { if (Set(ref _includeProjects, value)) RefreshItems(); } }
        public bool IncludeFamilies { get => _includeFamilies; set { if (Set(ref _includeFamilies, value)) RefreshItems(); } }
        public bool IncludeTemplates { get => _includeTemplates; set { if (Set(ref _includeTemplates, value)) RefreshItems(); } }

        // ---- Host ----

        /// <summary>
        /// Reads everything stored and shows the overview; the cloud cache stands in until the host
        /// hands over a fresh catalog.
        /// </summary>
        internal void Load()
        {
            // The cached catalog comes first so cloud folders can be resolved. History and folders
            // are read before favourites and recent items are built, because CreateItem reads
            // _favorites and _opens for the favourite flag and the heat.
            _catalog = StartPageCloud.ReadCache();
            _folders = StartPageStore.ReadFolders();
            _opens = StartPageStore.ReadHistory();
            ReloadFavorites();
            LoadRecent();
            // The first Navigate adds history entry 0, so CanGoBack stays false on the overview.
            Navigate(StartSection, null);
        }

        internal void Close()
        {
            // Pending preview reads stop posting images, and disposing the watcher ends folder
            // relists after the page closes.
            _closing.Cancel();
            _watcher?.Dispose();
            _watcher = null;
        }

        internal void LoadRecent()
        {
            // History is read again, so heat and recent folders include openings since the last
            // load.
            _opens = StartPageStore.ReadHistory();
            // StartPageRecent.Load has already dropped local files that no longer exist.
            Fill(Recent, StartPageRecent.Load().Select(CreateItem));
            LoadRecentFolders();
            Raise(nameof(HasNoRecent));
            // Asks for the facts of recent local files that the index does not know or has left
            // pending.
            RequestInfo(Recent);
        }

        /// <summary>
        /// Lists the shown local folder again, e.g. after its files changed or a central path was
        /// repaired.
        /// </summary>
        internal void RefreshFolder()
        {
            // Only a shown local folder has a disk listing to redo; in any other view this does
            // nothing.
            if (IsFolderSection && _folder != null)
                _ = ShowAsync();
        }

        internal void SetIndex(StartPageIndex.IndexFile index)
        {
            // Each shown item takes the new index's facts in place. Only listings built from the
            // index, the folder content and the search results, are rebuilt; the overview's lists
            // keep their items.
            _index = index;
            Raise(nameof(IndexStatus));
            foreach (var item in AllItems())
                ApplyIndexed(item);
            if (IsFolderSection || IsSearching)
                RefreshItems();
            InfoRefreshed?.Invoke();
        }

        internal void SetIndexScanning(bool scanning)
        {
            // Only the status text depends on this flag; items stay until SetIndex brings the
            // finished index.
            _indexScanning = scanning;
            Raise(nameof(IndexStatus));
        }

        /// <summary>
        /// File facts read by the index for single files: every shown tile of that file takes them.
        /// </summary>
        internal void ApplyInfo(List<StartPageEntry> entries)
        {
            // Duplicate keys in the incoming list resolve to the last entry. For example, two
            // entries for key K give K the second one's facts.
            var byKey = entries.GroupBy(entry => entry.Key).ToDictionary(group => group.Key, group => group.Last());
            foreach (var item in AllItems())
            {
                if (!byKey.TryGetValue(item.Entry.Key, out var info)) continue;
                // The incoming entry becomes the item's index record, so RequestInfo no longer
                // treats the item as unknown.
                item.Indexed = info;
                Copy(info, item.Entry);
                item.RefreshInfo();
            }
            // The raw listing takes the facts too, so items built from it later, as by a scoped
            // search, show them.
            foreach (var entry in _listing.Where(entry => byKey.ContainsKey(entry.Key)))
                Copy(byKey[entry.Key], entry);
            InfoRefreshed?.Invoke();
        }

        internal void SetCloudSignedOut()
        {
            // Signing out ends loading but leaves _cloudFailed as it was. CloudStatus shows signed
            // out first either way.
            _cloudSignedOut = true;
            _cloudLoading = false;
            RaiseCloud();
        }

        internal void SetCloudLoading()
        {
            // A new load clears the signed-out state, so the status switches to loading.
            _cloudSignedOut = false;
            _cloudLoading = true;
            RaiseCloud();
        }

        /// <summary>
        /// A null catalog means the load failed; the cached catalog then stays.
        /// </summary>
        internal void SetCloud(StartPageCloudCatalog catalog)
        {
            // A null catalog sets the failed flag and keeps the previous catalog, cached or
            // loaded, for listing.
            _cloudLoading = false;
            _cloudFailed = catalog == null;
            if (catalog != null)
                _catalog = catalog;
            RaiseCloud();
            // Only the cloud section and search read the catalog, so only they list again.
            if (IsCloudSection || IsSearching)
                RefreshItems();
        }

        // ---- Navigation ----

        internal Task Navigate(int section, StartPageEntry folder)
        {
            // Entries after the current one are dropped, as in a browser.
            if (_historyIndex < _history.Count - 1)
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            // For example, with history [A, B, C] at index 0, navigating to D leaves [A, D] at
            // index 1.
            _history.Add((section, folder));
            _historyIndex = _history.Count - 1;
            return Show(section, folder);
        }

        /// <summary>
        /// Shows a folder in its own section; false when the folder is gone (a local folder that no
        /// longer exists, a cloud project that is not in the catalog).
        /// </summary>
        internal async Task<bool> Navigate(StartPageEntry folder)
        {
            // The section follows the folder's kind. A cloud folder exists if its project is in
            // the loaded catalog; a local one is checked on the thread pool, and
            // ConfigureAwait(true) returns to the view's thread before the history is touched.
            var section = folder.IsCloudFolder ? CloudSection : FolderSection;
            var exists = folder.IsCloudFolder
                ? _catalog.Projects.Any(project => project.Id == folder.ProjectId)
                : await Task.Run(() => Directory.Exists(folder.Path)).ConfigureAwait(true);
            // A missing folder leaves the history and the shown view unchanged.
            if (!exists) return false;
            await Navigate(section, folder).ConfigureAwait(true);
            return true;
        }

        internal Task GoBack()
        {
            if (!CanGoBack) return Task.CompletedTask;
            // Back and forward only move the index and call Show, so the history keeps its entries
            // and forward stays possible.
            _historyIndex--;
            return Show(_history[_historyIndex].Section, _history[_historyIndex].Folder);
        }

        internal Task GoForward()
        {
            if (!CanGoForward) return Task.CompletedTask;
            _historyIndex++;
            return Show(_history[_historyIndex].Section, _history[_historyIndex].Folder);
        }

        /// <summary>
        /// Going up adds a history entry. From a root folder, Parent returns null, which shows the
        /// section's top list.
        /// </summary>
        internal Task GoUp() => _folder == null ? Task.CompletedTask : Navigate(_section, Parent(_folder));

        internal void Reload()
        {
            // Folders and favourites are read again from the store before the current view is
            // listed again.
            _folders = StartPageStore.ReadFolders();
            ReloadFavorites();
            LoadRecent();
            _ = ShowAsync();
        }

        internal void SortBy(string key)
        {
            // Clicking the sorted column flips its direction; any other column starts ascending.
            // For example, Name ascending, then Name gives descending, Name again gives ascending,
            // and Size gives ascending.
            _sortDescending = key == _sortKey && !_sortDescending;
            _sortKey = key;
            // A fresh dictionary gives the glyph to the sorted key alone and clears the previous
            // column's glyph.
            SortGlyphs = SortKeys.ToDictionary(name => name, name => name == _sortKey ? (_sortDescending ? DownGlyph : UpGlyph) : string.Empty);
            Raise(nameof(SortGlyphs));
            // Only the items already shown are resorted; nothing is listed again.
            Fill(Items, Sort(Items.ToList()));
        }

        internal void LoadFolders()
        {
            _folders = StartPageStore.ReadFolders();
            if (IsFolderSection)
                _ = ShowAsync();
        }

        /// <summary>
        /// Cloud folders are never roots. Paths are compared without trailing backslashes and
        /// ignoring case, so "C:\Work\" matches "c:\work".
        /// </summary>
        internal bool IsRootFolder(StartPageEntry entry) =>
            !entry.IsCloudFolder && entry.Path != null && _folders.Any(folder => string.Equals(folder.TrimEnd('\\'), entry.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The folder an entry lies in: the cloud folder of a cloud model (when its project is
        /// known) or the directory of a local file.
        /// </summary>
        internal StartPageEntry ContainingFolder(StartPageEntry entry)
        {
            if (entry.IsCloud)
            {
                var project = _catalog.Projects.FirstOrDefault(candidate => candidate.Id == entry.ProjectId);
                // A cloud model whose project is not in the catalog, or which has no folder path,
                // has no containing folder. The folder id is passed on, so its subfolders can be
                // listed from the cloud.
                return project == null || entry.FolderPath == null ? null : CloudFolder(project, entry.FolderPath, entry.FolderId);
            }
            // GetDirectoryName gives null for a drive root, and a path without a directory gives
            // an empty string; both give a null folder.
            var location = entry.Path == null ? null : Path.GetDirectoryName(entry.Path);
            return string.IsNullOrEmpty(location) ? null : LocalFolder(location);
        }

        /// <summary>
        /// The subfolders a crumb's menu offers: the roots of its section, or the child folders of
        /// its folder.
        /// </summary>
        internal async Task<List<StartPageEntry>> ListFolders(StartPageCrumb crumb)
        {
            if (crumb.Section == CloudSection)
            {
                // A crumb at the section's top offers one folder for each catalog project.
                if (crumb.Folder == null)
                    return _catalog.Projects.Select(project => CloudFolder(project, null, null)).ToList();
                return await CloudSubfolders(crumb.Folder).ConfigureAwait(true);
            }
            if (crumb.Section == FolderSection)
            {
                // The folders root offers the stored root folders without trailing backslashes.
                if (crumb.Folder == null)
                    return _folders.Select(folder => LocalFolder(folder.TrimEnd('\\'))).ToList();
                var path = crumb.Folder.Path;
                // The path is read before the task starts, and the directories are listed on the
                // thread pool. Inaccessible folders give an empty menu instead of an error.
                return await Task.Run(() => SafeDirectories(path).Select(LocalFolder).ToList()).ConfigureAwait(true);
            }
            // The overview's crumb has no folders to offer.
            return new List<StartPageEntry>();
        }

        // ---- Favourites and recent ----

        internal void ReloadFavorites()
        {
            // Favourites are read from the store, and every favourite item and row is built again
            // from them.
            _favorites = StartPageStore.ReadFavorites();
            _favoriteItems.Clear();
            // The Select fills _favoriteItems as it builds the items. ToList runs it once, so
            // items[index] lines up with _favorites[index] below.
            var items = _favorites.Select(entry => _favoriteItems[entry.Key] = CreateItem(entry)).ToList();
            Fill(Favorites, items);
            FavoriteRows.Clear();
            // Rows are grouped by the stored Row number and ordered by it, keeping the stored
            // order within a row. Gaps close up: favourites in rows 0 and 2 give two rows.
            foreach (var row in _favorites.Select((entry, index) => (entry, item: items[index])).GroupBy(pair => pair.entry.Row).OrderBy(group => group.Key))
            {
                var favoriteRow = new StartPageFavoriteRow();
                foreach (var pair in row) favoriteRow.Items.Add(pair.item);
                FavoriteRows.Add(favoriteRow);
            }
            // Every other shown item, whether in the listing, recent or recent folders, takes the
            // new favourite flag and colour.
            foreach (var item in AllItems())
                item.SetFavorite(_favoriteItems.ContainsKey(item.Entry.Key), _favorites.FirstOrDefault(entry => entry.Key == item.Entry.Key)?.Color);
            Raise(nameof(HasNoFavorites));
            RequestInfo(Favorites);
        }

        /// <summary>
        /// Moves a favourite next to another while it is dragged; only the rows change until the
        /// order is saved.
        /// </summary>
        internal void MoveFavorite(StartPageItem item, StartPageItem target)
        {
            // A favourite dropped on itself, or on an item in no row, changes nothing.
            if (item == target) return;
            var targetRow = FavoriteRows.FirstOrDefault(row => row.Items.Contains(target));
            if (targetRow == null) return;
            // The target's position is read before the item is taken out of the other rows, so
            // that removal cannot shift it.
            var index = targetRow.Items.IndexOf(target);
            RemoveFromRows(item, keepRow: targetRow);
            var current = targetRow.Items.IndexOf(item);
            // Within the same row the item moves to the target's position: in [A, B, C], dropping
            // C on A gives [C, A, B]. An item from another row is inserted before the target, with
            // the index clamped to the row's length.
            if (current >= 0)
            {
                if (current != index) targetRow.Items.Move(current, index);
            }
            else
            {
                targetRow.Items.Insert(Math.Min(index, targetRow.Items.Count), item);
            }
            // A row left empty by taking the item out is removed.
            DropEmptyRows();
        }

        /// <summary>
        /// Moves a favourite to the end of a row; the index just past the last row starts a new one.
        /// </summary>
        internal void MoveFavoriteToRow(StartPageItem item, int row)
        {
            if (row < 0) return;
            // Dropping the last item of a row onto that same row changes nothing.
            if (row < FavoriteRows.Count && FavoriteRows[row].Items.LastOrDefault() == item) return;
            // A row number at or past the row count has no row, so a new row is added at the end.
            // With two rows, both 2 and 5 start a third row.
            var target = row < FavoriteRows.Count ? FavoriteRows[row] : null;
            RemoveFromRows(item, keepRow: null);
            if (target == null || !FavoriteRows.Contains(target))
            {
                target = new StartPageFavoriteRow();
                FavoriteRows.Add(target);
            }
            target.Items.Add(item);
            DropEmptyRows();
        }

        internal void SaveFavoriteOrder()
        {
            // Each key is paired with the position of its row as shown now. After
            // ArrangeFavorites, ReloadFavorites builds the rows again from what the store kept.
            var layout = FavoriteRows.SelectMany((row, index) => row.Items.Select(item => (item.Entry.Key, index))).ToList();
            StartPageStore.ArrangeFavorites(layout);
            ReloadFavorites();
        }

        internal void ToggleFavorite(StartPageItem item)
        {
            // An existing favourite keeps its stored entry. Otherwise the shown entry is copied
            // through JSON, so setting Row does not touch the item's own entry.
            var entry = _favorites.FirstOrDefault(favorite => favorite.Key == item.Entry.Key) ?? Copy(item.Entry);
            // A file that is becoming a favourite starts in the first row.
            if (!item.IsFavorite)
                entry.Row = 0;
            // The flag passed is the new state, the opposite of what the item shows now; the rows
            // are then rebuilt from the store.
            StartPageStore.SetFavorite(entry, !item.IsFavorite);
            ReloadFavorites();
        }

        internal void SetFavoriteColor(StartPageItem item, string color)
        {
            // The colour is stored by key, and the reload passes it to every shown item of that
            // file.
            StartPageStore.SetFavoriteColor(item.Entry.Key, color);
            ReloadFavorites();
        }

        internal void RemoveRecent(StartPageItem item)
        {
            // The file is removed from the stored recent list. LoadRecent then rebuilds the recent
            // files and folders.
            StartPageStore.RemoveRecent(item.Entry.Key);
            LoadRecent();
        }

        internal void RequestPreviews(IEnumerable<StartPageItem> items)
        {
            // Only items that can show a preview and have none yet are read. ToList fixes the set
            // before any task starts.
            foreach (var item in items.Where(item => item.CanPreview && item.Preview == null).ToList())
            {
                // The path and the token are captured for the thread-pool task, so the task reads
                // no view model field.
                var path = item.Entry.Path;
                var token = _closing.Token;
                TelretiaRuntime.Track(Task.Run(() =>
                {
                    var bytes = StartPagePreviews.Read(path);
                    // Nothing is posted when no preview could be read or the page is closing.
                    if (bytes == null || token.IsCancellationRequested) return;
                    // The image is built and assigned on the view's thread, where the item's
                    // Preview is read.
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad decodes the whole stream during EndInit, and Freeze makes the
                            // image immutable.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = new MemoryStream(bytes);
                            image.EndInit();
                            image.Freeze();
                            item.Preview = image;
                        }
                        catch (Exception exception) when (exception is NotSupportedException || exception is IOException || exception is InvalidOperationException)
                        {
                            Logger.Write("Start page preview could not be shown: " + path, LogLevel.Debug);
                        }
                    }));
                }));
            }
        }

        // ---- Showing ----

        private Task Show(int section, StartPageEntry folder)
        {
            // Section and folder are set before the crumbs, flags and watcher, which all read
            // them. The returned task is the listing, so callers can await the filled Items.
            _section = section;
            _folder = folder;
            UpdateCrumbs();
            RaiseLayout();
            Raise(nameof(IsStartSection));
            Raise(nameof(IsCloudSection));
            Raise(nameof(IsFolderSection));
            Raise(nameof(CanGoBack));
            Raise(nameof(CanGoForward));
            Raise(nameof(CanGoUp));
            Watch();
            return ShowAsync();
        }

        /// <summary>
        /// The listing task is not awaited; its version number drops it if a newer listing starts
        /// before it ends.
        /// </summary>
        private void RefreshItems() => _ = ShowAsync();

        /// <summary>
        /// Fills Items for the current section, folder and search. A newer call supersedes a
        /// listing still running.
        /// </summary>
        private async Task ShowAsync()
        {
            // For example, typing "a" then "ab" starts listings 5 and 6. If listing 5 finishes
            // last, it returns at the version check and leaves Items as listing 6 filled them.
            var version = ++_listingVersion;
            List<StartPageEntry> entries;
            if (IsSearching)
            {
                // Search reads only data in memory and runs without awaiting.
                entries = Search();
            }
            else if (IsCloudSection)
            {
                // The cloud top lists the catalog projects. Inside a project, CloudContent may ask
                // the cloud for subfolders.
                entries = _folder == null
                    ? _catalog.Projects.Select(project => CloudFolder(project, null, null)).ToList()
                    : await CloudContent(_folder).ConfigureAwait(true);
            }
            else if (IsFolderSection)
            {
                if (_folder == null)
                {
                    entries = _folders.Select(folder => LocalFolder(folder.TrimEnd('\\'))).ToList();
                }
                else
                {
                    // The loading flag is set only for a local folder listing.
                    IsLoading = true;
                    // The folder and index are captured, so the thread-pool task reads no field
                    // that the view's thread may change.
                    var folder = _folder;
                    var index = _index;
                    try
                    {
                        entries = await Task.Run(() => LocalContent(folder, index)).ConfigureAwait(true);
                    }
                    finally
                    {
                        // Only the newest listing clears the flag. A superseded one would
                        // otherwise hide the spinner of the listing still running.
                        if (version == _listingVersion) IsLoading = false;
                    }
                }
            }
            else
            {
                entries = new List<StartPageEntry>();
            }
            // A newer listing has started, so these entries are dropped without touching Items or
            // _listing.
            if (version != _listingVersion) return;
            _listing = entries;
            Fill(Items, Sort(entries.Select(CreateItem).ToList()));
            RaiseList();
            // After Items is filled, facts are requested for shown local files that the index does
            // not know yet.
            RequestInfo(Items);
        }

        /// <summary>
        /// Every known file and folder whose name holds the query, within the current folder unless
        /// the search is set to everywhere.
        /// </summary>
        private List<StartPageEntry> Search()
        {
            // Every space-separated word must appear somewhere in the name, ignoring case, in any
            // order. For example, "level plan" matches "Plan Level 2".
            var words = _query.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool matches(StartPageEntry entry) => words.All(word => (entry.Name ?? string.Empty).IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0);
            var scoped = IsScoped && !_searchEverywhere;
            var candidates = new List<StartPageEntry>();
            if (scoped)
            {
                // A scoped search reads cloud models for a cloud folder, or otherwise the index,
                // plus the current listing, so files not yet indexed are found too.
                candidates.AddRange(_folder.IsCloudFolder ? _catalog.Models : _index?.Entries ?? new List<StartPageEntry>());
                candidates.AddRange(_listing);
                // Only entries that the folder's Contains accepts are kept, without the folder
                // itself.
                candidates = candidates.Where(entry => entry.Key != _folder.Key && _folder.Contains(entry)).ToList();
            }
            else
            {
                // Favourites and recent files are always searched; the two source toggles gate
                // only the catalog and the index.
                candidates.AddRange(_favorites);
                candidates.AddRange(StartPageRecent.Load());
                if (_searchCloud) candidates.AddRange(_catalog.Models);
                if (_searchFolders) candidates.AddRange(_index?.Entries ?? new List<StartPageEntry>());
            }
            // Folders are left out. Grouping by key keeps the first occurrence, so a favourite or
            // recent entry, added first, wins over the same file from the catalog or the index.
            // The cap is applied after that.
            return candidates.Where(entry => !entry.IsFolder && IncludeKind(entry) && matches(entry))
                .GroupBy(entry => entry.Key).Select(group => group.First())
                .Take(MaxSearchResults).ToList();
        }

        private bool IncludeKind(StartPageEntry entry)
        {
            // Families, templates and family templates each follow their toggle; projects and any
            // other kind follow the projects toggle.
            switch (entry.Kind)
            {
                case StartPageFileKind.Family: return _includeFamilies;
                case StartPageFileKind.Template:
                case StartPageFileKind.FamilyTemplate: return _includeTemplates;
                default: return _includeProjects;
            }
        }

        private async Task<List<StartPageEntry>> CloudContent(StartPageEntry folder)
        {
            var project = _catalog.Projects.FirstOrDefault(candidate => candidate.Id == folder.ProjectId);
            if (project == null) return new List<StartPageEntry>();
            // At project level only the top folders are listed; models sit inside folders.
            if (folder.FolderPath == null)
                return project.TopFolders.Select(top => CloudFolder(project, top.Name, top.Id)).ToList();
            var entries = await CloudSubfolders(folder).ConfigureAwait(true);
            // The subfolders come first, followed by the models whose folder path equals this
            // folder's, filtered by kind.
            entries.AddRange(_catalog.Models.Where(model => model.ProjectId == project.Id && model.FolderPath == folder.FolderPath && IncludeKind(model)));
            return entries;
        }

        /// <summary>
        /// Child folders of a cloud folder: those the catalog's model paths pass through, joined
        /// with those the cloud lists when the folder's id is known.
        /// </summary>
        private async Task<List<StartPageEntry>> CloudSubfolders(StartPageEntry folder)
        {
            var project = _catalog.Projects.FirstOrDefault(candidate => candidate.Id == folder.ProjectId);
            if (project == null) return new List<StartPageEntry>();
            if (folder.FolderPath == null)
                return project.TopFolders.Select(top => CloudFolder(project, top.Name, top.Id)).ToList();
            // For folder "A/B", a model at "A/B/C/D" gives the child name "C". A model directly in
            // "A/B" does not match the prefix and adds no child.
            var prefix = folder.FolderPath + "/";
            var names = _catalog.Models
                .Where(model => model.ProjectId == project.Id && model.FolderPath != null && model.FolderPath.StartsWith(prefix, StringComparison.Ordinal))
                .Select(model => model.FolderPath.Substring(prefix.Length).Split('/')[0])
                .Distinct(StringComparer.Ordinal)
                .ToDictionary(name => name, name => (string)null, StringComparer.Ordinal);
            // The cloud is asked only when the folder's id is known and the user is signed in.
            // Listed folders set their id and add children that hold no cataloged model.
            if (folder.FolderId != null && !_cloudSignedOut)
            {
                var listed = await StartPageHost.GetCloudSubfoldersAsync(project.Id, folder.FolderId).ConfigureAwait(true);
                foreach (var sub in listed ?? new List<StartPageCloudFolder>())
                    names[sub.Name] = sub.Id;
            }
            // Each child's path is the parent path plus its name, so it can be listed again one
            // level down.
            return names.Select(pair => CloudFolder(project, prefix + pair.Key, pair.Value)).ToList();
        }

        /// <summary>
        /// Subfolders and Revit files of a local folder. Files the index knows carry its facts; the
        /// others are listed from disk and marked pending, so the index reads them next.
        /// </summary>
        private static List<StartPageEntry> LocalContent(StartPageEntry folder, StartPageIndex.IndexFile index)
        {
            // Subfolders come before the files. Inaccessible ones are left out by SafeDirectories.
            var entries = SafeDirectories(folder.Path).Select(LocalFolder).ToList();
            // Index entries located in exactly this folder (ignoring case), one per key.
            var indexed = (index?.Entries ?? new List<StartPageEntry>())
                .Where(entry => string.Equals(entry.Location, folder.Path, StringComparison.OrdinalIgnoreCase))
                .GroupBy(entry => entry.Key).ToDictionary(group => group.Key, group => group.First());
            try
            {
                foreach (var file in new DirectoryInfo(folder.Path).EnumerateFiles())
                {
                    if (!StartPageIndex.IsRevitFile(file.FullName)) continue;
                    var key = StartPageEntry.FileKey(file.FullName);
                    // Indexed facts are used only if the size and the UTC write time still match
                    // the disk; otherwise the file has changed since the scan.
                    if (indexed.TryGetValue(key, out var known) && known.Size == file.Length && known.Modified == file.LastWriteTimeUtc)
                    {
                        // Copied, so later updates to the shown entry leave the index's own entry
                        // untouched.
                        entries.Add(Copy(known));
                        continue;
                    }
                    // An unknown or changed file gets its disk facts and a pending version, so
                    // RequestInfo asks for it.
                    entries.Add(new StartPageEntry
                    {
                        Key = key,
                        Name = file.Name,
                        Location = folder.Path,
                        Path = file.FullName,
                        Size = file.Length,
                        Modified = file.LastWriteTimeUtc,
                        RevitVersion = StartPageEntry.VersionPending
                    });
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
            {
                Logger.Write("Start page could not list the folder " + folder.Path + ": " + exception.Message, LogLevel.Warning);
            }
            return entries;
        }

        /// <summary>
        /// Hidden and system directories are skipped. ToList runs inside the try, so errors raised
        /// while enumerating are caught too and give an empty list.
        /// </summary>
        private static IEnumerable<string> SafeDirectories(string path)
        {
            try
            {
                return new DirectoryInfo(path).EnumerateDirectories()
                    .Where(directory => (directory.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .Select(directory => directory.FullName)
                    .ToList();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is System.Security.SecurityException)
            {
                return Enumerable.Empty<string>();
            }
        }

        private List<StartPageItem> Sort(List<StartPageItem> items)
        {
            Func<StartPageItem, IComparable> key;
            switch (_sortKey)
            {
                case "Modified": key = item => item.Modified; break;
                case "Created": key = item => item.FileInfo.Created; break;
                case "Type": key = item => item.TypeText; break;
                // Folders sort by the number of indexed files in them, files by byte size.
                case "Size": key = item => item.IsFolder ? item.FileCount : item.Entry.Size; break;
                case "Version": key = item => item.Entry.RevitVersion; break;
                case "Owner": key = item => item.Owner; break;
                case "ModifiedBy": key = item => item.ModifiedBy; break;
                case "PublishStatus": key = item => item.PublishStatusText; break;
                case "Published": key = item => item.Entry.Published; break;
                default: key = item => item.Name; break;
            }
            // Nulls sort first. Strings compare in the current culture ignoring case, and other
            // values use their own CompareTo. Folders and files are ordered separately, so a
            // folder key never meets a file key.
            var comparer = Comparer<IComparable>.Create((left, right) =>
                left == null ? (right == null ? 0 : -1)
                : right == null ? 1
                : left is string text ? StringComparer.CurrentCultureIgnoreCase.Compare(text, (string)right)
                : left.CompareTo(right));
            // Folders stay above files whichever way the column sorts.
            var folders = items.Where(item => item.IsFolder);
            var files = items.Where(item => !item.IsFolder);
            // Descending reverses each group but keeps the folders above the files.
            return _sortDescending
                ? folders.OrderByDescending(key, comparer).Concat(files.OrderByDescending(key, comparer)).ToList()
                : folders.OrderBy(key, comparer).Concat(files.OrderBy(key, comparer)).ToList();
        }

        private void UpdateCrumbs()
        {
            Crumbs.Clear();
            // Indexed by section number, so the first crumb names the section.
            var titles = new[] { "StartPage_Overview", "StartPage_Cloud", "StartPage_Folders" };
            Crumbs.Add(new StartPageCrumb(titles[_section].Translate(), _section, null));
            var chain = new List<StartPageEntry>();
            // Walking Parent up to null and inserting at the front gives the crumbs top-down. With
            // root C:\Root, the folder C:\Root\A\B gives Root, A, B.
            for (var folder = _folder; folder != null; folder = Parent(folder))
                chain.Insert(0, folder);
            foreach (var folder in chain)
                Crumbs.Add(new StartPageCrumb(folder.Name, _section, folder));
        }

        /// <summary>
        /// The folder above: the parent directory up to a root folder, the parent cloud folder up
        /// to the project; null at the section's top.
        /// </summary>
        private StartPageEntry Parent(StartPageEntry folder)
        {
            if (folder.IsCloudFolder)
            {
                // A project-level folder has no folder path and is the top of its section.
                if (folder.FolderPath == null) return null;
                var project = _catalog.Projects.FirstOrDefault(candidate => candidate.Id == folder.ProjectId);
                var cut = folder.FolderPath.LastIndexOf('/');
                // A top folder (no '/') goes up to a project entry built from its own project
                // fields, which works even without a catalog project. A deeper folder needs the
                // project and gets no folder id, so its cloud subfolders are not listed.
                return cut < 0
                    ? new StartPageEntry { Key = StartPageEntry.CloudFolderKey(folder.ProjectId, null), Name = folder.ProjectName, ProjectId = folder.ProjectId, ProjectName = folder.ProjectName, Location = folder.ProjectName }
                    : project == null ? null : CloudFolder(project, folder.FolderPath.Substring(0, cut), null);
            }
            // Stored roots and entries without a path stop the walk. A drive root gives a null
            // directory name and also stops.
            if (IsRootFolder(folder) || folder.Path == null) return null;
            var parent = Path.GetDirectoryName(folder.Path.TrimEnd('\\'));
            return string.IsNullOrEmpty(parent) ? null : LocalFolder(parent);
        }

        /// <summary>
        /// With the watch setting on, changes in the shown local folder list it again.
        /// </summary>
        private void Watch()
        {
            // The previous watcher is disposed on every Show, so at most one folder is watched.
            _watcher?.Dispose();
            _watcher = null;
            // Only a shown local folder is watched, and only with the setting on.
            if (!IsFolderSection || _folder == null || !Settings.StartPageWatchFolder.Value) return;
            try
            {
                // Subdirectories are not watched, so changes inside them do not list the folder
                // again.
                var watcher = new FileSystemWatcher(_folder.Path) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite };
                // Watcher events arrive off the view's thread and are posted at Background
                // priority. RefreshFolder checks the section again, and the version check keeps
                // only the last listing of a burst of events.
                FileSystemEventHandler changed = (_, _) => _dispatcher.BeginInvoke(new Action(RefreshFolder), DispatcherPriority.Background);
                watcher.Created += changed;
                watcher.Deleted += changed;
                watcher.Changed += changed;
                watcher.Renamed += (_, _) => _dispatcher.BeginInvoke(new Action(RefreshFolder), DispatcherPriority.Background);
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is IOException || exception is PlatformNotSupportedException)
            {
                Logger.Write("Start page cannot watch the folder " + _folder.Path + ": " + exception.Message, LogLevel.Debug);
            }
        }

        // ---- Items ----

        private StartPageItem CreateItem(StartPageEntry entry)
        {
            // The favourite flag and colour come from the stored favourites as they were last
            // read.
            var favorite = _favorites.FirstOrDefault(candidate => candidate.Key == entry.Key);
            var item = new StartPageItem(entry, favorite != null, favorite?.Color);
            ApplyIndexed(item);
            ApplyHeat(item);
            // A local folder's size and date come from the indexed files the folder contains.
            if (entry.IsFolder && !entry.IsCloudFolder && _index != null)
            {
                var files = _index.Entries.Where(entry.Contains).ToList();
                item.FileCount = files.Count;
                item.FolderModified = files.Max(file => file.Modified);
            }
            else if (!entry.IsFolder && !entry.IsCloud && entry.Path != null && favorite != null)
            {
                item.IsMissing = !File.Exists(entry.Path);
            }
            return item;
        }

        private void ApplyIndexed(StartPageItem item)
        {
            // Only local files have index facts.
            if (_index == null || item.Entry.IsFolder || item.Entry.IsCloud) return;
            var indexed = _index.Entries.FirstOrDefault(entry => entry.Key == item.Entry.Key);
            if (indexed == null) return;
            item.Indexed = indexed;
            // An index entry still pending with no known version does not overwrite the shown
            // facts, but it still becomes the item's index record.
            if (!StartPageIndex.IsPending(indexed) || indexed.RevitVersion > 0)
                Copy(indexed, item.Entry);
            item.RefreshInfo();
        }

        /// <summary>
        /// Heat from the open history: recent openings count more than old ones (half-life of two
        /// weeks), and the score is cut into four levels.
        /// </summary>
        private void ApplyHeat(StartPageItem item)
        {
            // The same moment is used for every opening, so their weights are consistent.
            var now = DateTime.UtcNow;
            // Folders match openings by location, ignoring case; files match by key.
            var opens = item.Entry.IsFolder
                ? _opens.Where(open => open.Location != null && item.Entry.Path != null && string.Equals(open.Location, item.Entry.Path, StringComparison.OrdinalIgnoreCase)).ToList()
                : _opens.Where(open => open.Key == item.Entry.Key).ToList();
            item.HeatCount = opens.Count;
            // Each opening weighs 0.5 raised to (days since / 14): 1 today, 0.5 after 14 days,
            // 0.25 after 28.
            item.HeatScore = opens.Sum(open => Math.Pow(0.5, (now - open.Utc).TotalDays / 14));
            // For example, three openings today and two from fourteen days ago give 3 + 2 × 0.5 =
            // 4, level 3. A score below 0.5 gives level 0.
            item.Heat = item.HeatScore >= 8 ? 4 : item.HeatScore >= 4 ? 3 : item.HeatScore >= 2 ? 2 : item.HeatScore >= 0.5 ? 1 : 0;
        }

        private void LoadRecentFolders()
        {
            // Locations are grouped ignoring case, each group becomes one folder item spelled like
            // its first opening, and the items are ordered by heat score.
            var folders = _opens.Where(open => !string.IsNullOrEmpty(open.Location))
                .GroupBy(open => open.Location, StringComparer.OrdinalIgnoreCase)
                .Select(group => CreateItem(LocalFolder(group.Key)))
                .OrderByDescending(item => item.HeatScore)
                .Take(MaxRecentFolders)
                .ToList();
            Fill(RecentFolders, folders);
            Raise(nameof(HasRecentFolders));
        }

        private void RequestInfo(IEnumerable<StartPageItem> items)
        {
            // Only local files with a pending version or no index record are requested, each key
            // once.
            var keys = items.Where(item => !item.Entry.IsFolder && !item.Entry.IsCloud && (item.Entry.RevitVersion == StartPageEntry.VersionPending || item.Indexed == null))
                .Select(item => item.Entry.Key).Distinct().ToList();
            if (keys.Count > 0) InfoRequested?.Invoke(keys);
        }

        private IEnumerable<StartPageItem> AllItems() =>
            Items.Concat(Recent).Concat(Favorites).Concat(RecentFolders).Concat(FavoriteRows.SelectMany(row => row.Items)).Distinct();

        private void RemoveFromRows(StartPageItem item, StartPageFavoriteRow keepRow)
        {
            // The item leaves every row except keepRow; with a null keepRow it leaves all of them.
            foreach (var row in FavoriteRows.Where(row => row != keepRow))
                row.Items.Remove(item);
        }

        private void DropEmptyRows()
        {
            // The empty rows are copied to a list first, so FavoriteRows is not changed while it
            // is being read.
            foreach (var row in FavoriteRows.Where(row => row.Items.Count == 0).ToList())
                FavoriteRows.Remove(row);
        }

        private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            // The collection is cleared and refilled one item at a time, so bound views see a
            // reset followed by additions.
            target.Clear();
            foreach (var item in items) target.Add(item);
        }

        private static StartPageEntry LocalFolder(string path)
        {
            // Trailing backslashes are trimmed, so "C:\A\" and "C:\A" give the same key. For a
            // drive root, "C:\" becomes "C:", its file name is empty, and the name falls back to
            // "C:" with an empty location.
            var trimmed = path.TrimEnd('\\');
            var name = Path.GetFileName(trimmed);
            return new StartPageEntry
            {
                Key = StartPageEntry.FolderKey(trimmed),
                Name = string.IsNullOrEmpty(name) ? trimmed : name,
                Location = Path.GetDirectoryName(trimmed) ?? string.Empty,
                Path = trimmed
            };
        }

        /// <summary>
        /// The project level has a null folder path, is named after the project and is located at
        /// its hub. For "A/B" the name is "B" and the location is "Project / A / B".
        /// </summary>
        private static StartPageEntry CloudFolder(StartPageCloudProject project, string folderPath, string folderId) => new StartPageEntry
        {
            Key = StartPageEntry.CloudFolderKey(project.Id, folderPath),
            Name = folderPath == null ? project.Name : folderPath.Substring(folderPath.LastIndexOf('/') + 1),
            Location = folderPath == null ? project.Hub : project.Name + " / " + folderPath.Replace("/", " / "),
            Region = project.Region,
            ProjectId = project.Id,
            ProjectName = project.Name,
            FolderId = folderId,
            FolderPath = folderPath
        };

        /// <summary>
        /// Version and worksharing facts are always overwritten. Created and Owner change only when
        /// the source has a value.
        /// </summary>
        private static void Copy(StartPageEntry from, StartPageEntry to)
        {
            to.RevitVersion = from.RevitVersion;
            to.Workshared = from.Workshared;
            to.CentralPath = from.CentralPath;
            to.Worksharing = from.Worksharing;
            to.Created = from.Created ?? to.Created;
            to.Owner = from.Owner ?? to.Owner;
        }

        /// <summary>
        /// A deep copy through Newtonsoft JSON; only members the serializer writes and reads carry
        /// over.
        /// </summary>
        private static StartPageEntry Copy(StartPageEntry entry) =>
            Newtonsoft.Json.JsonConvert.DeserializeObject<StartPageEntry>(Newtonsoft.Json.JsonConvert.SerializeObject(entry));

        /// <summary>
        /// The layout flags all derive from section, folder and query, and RaiseList follows
        /// because the empty text and counts depend on them too.
        /// </summary>
        private void RaiseLayout()
        {
            foreach (var name in new[] { nameof(IsSearching), nameof(ShowStart), nameof(ShowList), nameof(IsScoped), nameof(ShowsFolderContent), nameof(ShowFilters), nameof(ShowSourceFilters), nameof(CanAddFolder), nameof(ColumnSet), nameof(SearchHint) })
                Raise(name);
            RaiseList();
        }

        private void RaiseList()
        {
            // The list status properties, raised together after anything that changes loading or
            // Items.
            foreach (var name in new[] { nameof(IsLoading), nameof(HasNoItems), nameof(EmptyText), nameof(ItemCountText) })
                Raise(name);
        }

        private void RaiseCloud()
        {
            // The cloud status changes the loading state and the empty text in the cloud section,
            // so the list properties follow.
            Raise(nameof(CloudStatus));
            RaiseList();
        }
    }

    /// <summary>
    /// The recent files as the start page lists them: the stored order, newest first, without local
    /// files that no longer exist.
    /// </summary>
    internal static class StartPageRecent
    {
        /// <summary>
        /// Cloud entries are kept without a check. A local entry stays only if it has a path and
        /// the file exists, which is checked on the calling thread.
        /// </summary>
        internal static List<StartPageEntry> Load() =>
            StartPageStore.ReadRecent().Where(entry => entry.IsCloud || entry.Path != null && File.Exists(entry.Path)).ToList();
    }

    /// <summary>
    /// Thumbnails of Revit files, read from the file and kept as PNG files in the preview folder
    /// under the file's path, size and time.
    /// </summary>
    internal static class StartPagePreviews
    {
        internal static byte[] Read(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                // The cache name is built from the uppercased path, the length and the write
                // ticks, so a changed size or write time gives a new name instead of an old
                // picture.
                var name = Math.Abs((path.ToUpperInvariant() + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks).GetHashCode()).ToString("x8", CultureInfo.InvariantCulture) + ".png";
                var cached = Path.Combine(StartPageStore.PreviewDirectory, name);
                // A cached picture is returned without opening the Revit file.
                if (File.Exists(cached)) return File.ReadAllBytes(cached);
                var bytes = RevitFileStorage.ReadPreview(path);
                // A file without a preview gives null, and nothing is cached for it, so the file
                // is read again on the next request.
                if (bytes == null) return null;
                // The preview folder is created on first use before the picture is written to it.
                Directory.CreateDirectory(StartPageStore.PreviewDirectory);
                File.WriteAllBytes(cached, bytes);
                return bytes;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Logger.Write("Start page preview could not be read: " + path + " (" + exception.Message + ")", LogLevel.Debug);
                return null;
            }
        }
    }
}
