/*
 * Builds the start page at runtime. A XAML string gets its column markup, its [[key]] labels are
 * translated, and the result is parsed into the control's content. A few handlers attached at the
 * root do all the interaction work: each finds the clicked element by its x:Name and the entry by
 * the StartPageItem above it in the tree, then calls StartPageViewModel, StartPageHost or
 * StartPageStore. Favorite drag and drop reorders live while dragging, then saves or reloads once
 * DoDragDrop returns. Grid columns refit at most once per layout pass after data or view changes,
 * and every navigation ends by moving keyboard focus into the shown list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;

namespace telretia.Modules.StartPage;

/// <summary>
/// View of the start page: scoped navigation, free search across all locations, favorites and recent
/// files. No calculations, all data comes from <see cref="StartPageViewModel"/>.
/// </summary>
internal sealed class StartPageView : UserControl
{
    /// <summary>
    /// Favorite under the pointer when the left button went down on a favorite surface, or null. It
    /// is only a candidate: StartPageView starts a drag only after the pointer moves far enough,
    /// and then clears it so one press starts at most one drag.
    /// </summary>
    private StartPageItem _dragItem;
    /// <summary>Widest a column may grow. It keeps filling after that, and the long names get the rest.</summary>
    private const double MaxColumnWidth = 520;
    /// <summary>
    /// Pointer position at that press, relative to the favorite surface that was pressed. StartDrag
    /// measures the drag distance from this point.
    /// </summary>
    private Point _dragStart;

    /// <summary>
    /// Builds the visual tree from the Layout string and wires every interaction. All handlers are
    /// attached here, once, on this control or on named elements of the parsed tree.
    /// </summary>
    public StartPageView()
    {
        // Absolute pack URI of DefaultStyles.xaml in this assembly, built from the assembly name.
        // It goes into the merged ResourceDictionary Source of the layout, and the parsed string
        // has no base location of its own to resolve a relative path against.
        string styles = $"pack://application:,,,/{typeof(StartPageView).Assembly.GetName().Name};component/UI/Styles/DefaultStyles.xaml";

        // Order matters: the column fragments carry their own [[StartPage_Column…]] labels, so
        // they are inserted before the regex pass translates every [[word]]. For example,
        // [[StartPage_Back]] becomes the translated text of StartPage_Back. The text is
        // XML-escaped because it lands inside attribute values, so a translation containing & or "
        // becomes &amp; or &quot;. Keys with characters outside \w do not match and stay as
        // written.
        string layout = Regex.Replace(Layout.Replace("{{Styles}}", styles)
            .Replace("{{MixedColumns}}", MixedColumns)
            .Replace("{{FileColumns}}", FileColumns)
            .Replace("{{CloudColumns}}", CloudColumns),
            @"\[\[(\w+)\]\]", match => SecurityElement.Escape(match.Groups[1].Value.Translate()));
        // The parsed root is the Grid of the layout. Find, CreateMenu and the style lookups all go
        // through it, because the resources and x:Name scope live there and not on this
        // UserControl.
        Content = XamlReader.Parse(layout);

        // One Click handler on the root catches every bubbling button click, including buttons
        // inside DataTemplates such as Favorite, More, OpenItem and Crumb. OnClick then tells them
        // apart by Name and Tag.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnClick));
        // Double click anywhere opens the row under the pointer. Row buttons are skipped because
        // OpenFrom stops its search at a ButtonBase.
        AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, e) => OpenFrom(e.OriginalSource as DependencyObject, e)));
        // Right click on a row or tile shows the same menu as the More button. It is marked
        // handled only when an entry was found, so other right clicks go on unchanged.
        AddHandler(UIElement.MouseRightButtonUpEvent, new MouseButtonEventHandler((_, e) =>
        {
            var item = FindItem(e.OriginalSource as DependencyObject);
            if (item != null)
            {
                ShowMenu(e.OriginalSource as FrameworkElement ?? this, item);
                e.Handled = true;
            }
        }));
        // Tooltip openings bubble up here from the name cell's tooltip and from the tiles. The
        // hovered entry's preview is then requested as a one-item collection.
        AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) =>
        {
            // Load the preview behind the floating nameplate like explorer thumbnails, then it shows from memory.
            var item = FindItem(e.OriginalSource as DependencyObject);
            if (item != null) Model.RequestPreviews([item]);
        }));
        // Preview (tunneling) handlers see keys and mouse buttons before the focused child does,
        // so list and text box defaults cannot swallow the navigation keys first.
        PreviewKeyDown += OnKey;
        // Mouse side buttons navigate like a browser: XButton1 goes back, XButton2 goes forward.
        // Any other button passes through unchanged.
        PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.XButton1) Go(Model.GoBack());
            else if (e.ChangedButton == MouseButton.XButton2) Go(Model.GoForward());
        };

        // The card area and the side bar list both accept favorite drags. They share _dragItem and
        // _dragStart, which is enough because only one press can be in progress at a time.
        EnableFavoriteDrag((FrameworkElement)Find("FavoriteCards"));
        EnableFavoriteDrag((ItemsControl)Find("FavoriteNav"));
        // Both grids refit their columns on their own: the recent list on the overview and the
        // item list of folders, cloud and search.
        foreach (string list in new[] { "RecentList", "ItemList" })
        {
            EnableColumnFit((ListView)Find(list));
        }
    }

    /// <summary>
    /// Cast of the DataContext set by the host. Every handler assumes a StartPageViewModel is
    /// attached before the user can interact.
    /// </summary>
    private StartPageViewModel Model => (StartPageViewModel)DataContext;

    /// <summary>
    /// Looks up an x:Name of the parsed layout. It returns null for names that exist only inside
    /// templates.
    /// </summary>
    private object Find(string name) => ((FrameworkElement)Content).FindName(name);

    /// <summary>Columns that do not fit anymore reshape on their own: visible lists and live data.</summary>
    private void EnableColumnFit(ListView list)
    {
        // True while one refit is already queued. Further triggers in the same pass fold into it,
        // so a burst of collection changes costs a single FitColumns.
        bool pending = false;
        // Set when a refit came due while the list was hidden. Hidden lists report no real widths,
        // so the work is put off until the list shows again.
        bool outdated = false;
        // Schedules FitColumns after layout at Loaded priority, so newly generated cells have been
        // measured. For example, ten items added in a row trigger ten calls, but only the first
        // queues work.
        void Invalidate()
        {
            if (pending) return;
            pending = true;
            // After the pass, so cells that got wider count with their real width.
            Dispatcher.BeginInvoke(() =>
            {
                pending = false;
                // The flag is cleared before deciding, so a change that arrives during the fit can
                // queue the next one.
                outdated = !list.IsVisible;
                if (!outdated) FitColumns(list);
            }, DispatcherPriority.Loaded);
        }
        // Catches up on a refit that was put off while the list was hidden. If nothing changed
        // meanwhile, showing the list does nothing.
        list.IsVisibleChanged += (_, _) =>
        {
            if (list.IsVisible && outdated) Invalidate();
        };
        ((INotifyCollectionChanged)list.Items).CollectionChanged += (_, _) => Invalidate();
        // A single delegate instance is used both to subscribe and to unsubscribe, so switching
        // the DataContext moves the refit from the old model's InfoRefreshed to the new one.
        Action refit = Invalidate;
        // The view's DataContextChanged is used, not the list's, because the model is set on this
        // control. The list inherits it.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is StartPageViewModel oldModel) oldModel.InfoRefreshed -= refit;
            if (e.NewValue is StartPageViewModel newModel) newModel.InfoRefreshed += refit;
        };
        // The item list swaps its whole GridView through style triggers when ColumnSet changes. A
        // new view brings fresh Auto columns that need their first fit.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(ListView.ViewProperty, typeof(ListView))
            .AddValueChanged(list, (_, _) => Invalidate());
    }

    /// <summary>
    /// Sizes Auto columns to their widest visible content, at most MaxColumnWidth. Columns the user
    /// dragged to some other width are left alone.
    /// </summary>
    private void FitColumns(ListView list)
    {
        // Only GridView views have columns to fit. A list without one is skipped.
        if (list.View is not GridView view) return;
        // Columns taking part: those still on Auto (NaN) and those this code capped earlier that
        // still sit exactly at the cap. A capped column the user has since resized no longer
        // matches and keeps the user's width.
        var columns = view.Columns.Where(column => double.IsNaN(column.Width) || (_cappedColumns.Contains(column) && column.Width == MaxColumnWidth)).ToList();
        // Setting Width to the current ActualWidth and then back to NaN is a real change, so
        // GridView measures the column's auto width again. Assigning NaN to a column that is
        // already NaN would change nothing and keep the old width.
        foreach (var column in columns)
        {
            column.Width = column.ActualWidth;
            column.Width = double.NaN;
        }
        // A synchronous layout pass, so the loop below reads ActualWidth values that fit the
        // current content.
        list.UpdateLayout();
        // Example: content 700 wide exceeds 520, so the column is pinned at 520 and remembered. If
        // that content later shrinks to 300, the remembered column re-enters the fit above,
        // measures 300, stays on Auto and is forgotten again.
        foreach (var column in columns)
        {
            if (column.ActualWidth <= MaxColumnWidth)
            {
                _cappedColumns.Remove(column);
            }
            else
            {
                column.Width = MaxColumnWidth;
                _cappedColumns.Add(column);
            }
        }
    }
    /// <summary>
    /// Columns this view pinned at MaxColumnWidth. It is shared by both lists, and only FitColumns
    /// adds or removes entries.
    /// </summary>
    private readonly HashSet<GridViewColumn> _cappedColumns = [];

    /// <summary>
    /// Makes one favorite surface drag-sortable. Press and move start the drag, DragOver reorders
    /// live, and Drop confirms the result.
    /// </summary>
    private void EnableFavoriteDrag(FrameworkElement favorites)
    {
        // Every press records the entry under it, or null when it lands between entries. A null
        // entry means no drag can start from this press.
        favorites.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _dragItem = FindItem(e.OriginalSource as DependencyObject);
            _dragStart = e.GetPosition(favorites);
        };
        // Each move while the button is held may turn the recorded press into a drag.
        favorites.PreviewMouseMove += (_, e) => StartDrag(favorites, e);
        // Moves are reordered live while the pointer passes entries, so the user sees what will happen.
        favorites.DragOver += (_, e) =>
        {
            // Only drags that carry a StartPageItem are accepted. Anything else shows the no-drop
            // effect.
            var item = e.Data.GetData(typeof(StartPageItem)) as StartPageItem;
            e.Effects = item != null ? DragDropEffects.Move : DragDropEffects.None;
            // Over another favorite, the dragged one moves to that position. Over an empty part of
            // a row, or over the new-row drop zone, it moves into that row. Each DragOver may call
            // the model again as the pointer travels.
            if (item != null && FindItem(e.OriginalSource as DependencyObject) is { } target)
            {
                Model.MoveFavorite(item, target);
            }
            else if (item != null && FindRow(e.OriginalSource as DependencyObject) is { } row)
            {
                Model.MoveFavoriteToRow(item, row);
            }
            // Marked handled in every case, so no enclosing element applies its own drag handling
            // on top.
            e.Handled = true;
        };
        // Setting Move here makes DoDragDrop in StartDrag return Move, which is the signal to
        // persist the order that DragOver already applied.
        favorites.Drop += (_, e) =>
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        };
    }

    /// <summary>
    /// Turns a recorded press into a drag once the pointer has moved past the system drag threshold
    /// on either axis. Then it blocks until the drop or the cancel.
    /// </summary>
    private void StartDrag(FrameworkElement favorites, MouseEventArgs e)
    {
        // No recorded favorite, or the button has been released: nothing to drag.
        if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
        // Distance from the press point. Example: a 2 px wobble stays under the usual 4 px
        // threshold, so it stays a click; 5 px on X starts the drag.
        var offset = e.GetPosition(favorites) - _dragStart;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // The candidate is consumed before the drag, so the mouse moves that follow the modal drag
        // cannot start a second one.
        var item = _dragItem;
        _dragItem = null;
        // The new rows appear under the pointer while dragging; drop the old state so none of them stays pressed.
        Mouse.Capture(null);
        // While this is true the dashed new-row drop zone is visible, bound in the layout through
        // IsDraggingFavorite. It is reset right after the drag on both outcomes.
        Model.IsDraggingFavorite = true;
        // Modal: returns only after the drop or after the drag is cancelled (Esc or a drop
        // outside).
        var effect = DragDrop.DoDragDrop(favorites, new DataObject(typeof(StartPageItem), item), DragDropEffects.Move);
        Model.IsDraggingFavorite = false;
        if (effect == DragDropEffects.Move)
        {
            // A confirmed drop saves the order already shown. If saving fails, SaveFavorites
            // reloads the stored order and reports the failure.
            SaveFavorites(Model.SaveFavoriteOrder);
        }
        else
        {
            // Aborted drag: the preview reordering belongs to no order, so show the saved one.
            Model.ReloadFavorites();
        }
    }

    /// <summary>
    /// Removes an entry from the recent files. A failure is logged and shown as an error toast for
    /// 10 seconds and never escapes to the menu click.
    /// </summary>
    private void RemoveRecent(StartPageItem item)
    {
        try
        {
            Model.RemoveRecent(item);
        }
        catch (Exception exc)
        {
            Logger.Write($"Start page could not remove '{item.Name}' from the recent files.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
            ToastService.Show("StartPage_Title".Translate(), "StartPage_RecentNotRemoved".Translate(item.Name), 10, ToastKind.Error);
        }
    }

    /// <summary>
    /// Runs a favorite change, which may persist. On failure it logs, reloads the favorites so the
    /// screen matches what is stored, and shows an error toast. Toggle, color and reorder all go
    /// through here.
    /// </summary>
    private void SaveFavorites(Action change)
    {
        try
        {
            change();
        }
        catch (Exception exc)
        {
            Logger.Write("Start page favorites could not be saved.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
            Model.ReloadFavorites();
            ToastService.Show("StartPage_Title".Translate(), "StartPage_FavoritesNotSaved".Translate(), 10, ToastKind.Error);
        }
    }

    /// <summary>
    /// Dispatches every bubbled button click. Column headers sort; named buttons run their command;
    /// unnamed or unknown sources stay unhandled for their own controls.
    /// </summary>
    private void OnClick(object sender, RoutedEventArgs e)
    {
        // Header Tag values are the sort keys written into each column by Column(), for example
        // "Modified" or "Size".
        if (e.OriginalSource is GridViewColumnHeader { Tag: string sort })
        {
            Model.SortBy(sort);
            e.Handled = true;
            return;
        }
        // Unnamed sources (a text box's inner parts, checkboxes, menu items) return early and are
        // not marked handled.
        if (e.OriginalSource is not FrameworkElement element || element.Name.Length == 0) return;
        switch (element.Name)
        {
            case "NewProject":
                // Project and family create/open buttons hand a host command id to StartPageHost.
                // The start page itself opens nothing here.
                StartPageHost.PostCommand("ID_FILE_NEW_CHOOSE_TEMPLATE");
                break;
            case "OpenProject":
                StartPageHost.PostCommand("ID_REVIT_FILE_OPEN");
                break;
            case "NewFamily":
                StartPageHost.PostCommand("ID_FAMILY_NEW");
                break;
            case "OpenFamily":
                StartPageHost.PostCommand("ID_FAMILY_OPEN");
                break;
            case "RevitHome":
                StartPageHost.ShowRevitHome();
                break;
            // Refresh reloads in order: the host refreshes cloud data and the file index first,
            // then the model reloads.
            case "Refresh":
                StartPageHost.RefreshCloud();
                StartPageHost.RefreshIndex();
                Model.Reload();
                break;
            case "NavStart":
                // Navigation results are Tasks. Go awaits them and then moves focus into the new
                // list.
                Go(Model.Navigate(StartPageSection.Start));
                break;
            case "NavCloud":
                Go(Model.Navigate(StartPageSection.Cloud));
                break;
            case "NavFolders":
                Go(Model.Navigate(StartPageSection.Folders));
                break;
            case "Back":
                Go(Model.GoBack());
                break;
            case "Forward":
                Go(Model.GoForward());
                break;
            case "Up":
                Go(Model.GoUp());
                break;
            // Crumb and CrumbMenu buttons live in the breadcrumb template. Their Tag is the
            // StartPageCrumb they stand for; a button without such a Tag falls through to default.
            case "Crumb" when element.Tag is StartPageCrumb crumb:
                Go(Model.Navigate(crumb.Section, crumb.Folder));
                break;
            case "CrumbMenu" when element.Tag is StartPageCrumb menuCrumb:
                ShowCrumbMenu(element, menuCrumb);
                break;
            case "ToggleRecentFolders":
                // Side bar sections collapse and expand by flipping view-model flags bound to
                // their visibility and chevrons.
                Model.ShowRecentFolders = !Model.ShowRecentFolders;
                break;
            case "ToggleCreate":
                Model.ShowCreate = !Model.ShowCreate;
                break;
            case "AddFolder":
                AddFolder();
                break;
            // The star in a row's action cell. Its Tag is the row's item, bound in the ActionsCell
            // template.
            case "Favorite" when element.Tag is StartPageItem favorite:
                SaveFavorites(() => Model.ToggleFavorite(favorite));
                break;
            // Tiles (favorite cards, side bar favorites, recent folders) are buttons named
            // OpenItem. Clicking one opens it like a double click on a row.
            case "OpenItem" when element.Tag is StartPageItem openedItem:
                Open(openedItem);
                break;
            case "More" when element.Tag is StartPageItem moreItem:
                ShowMenu(element, moreItem);
                break;
            // Unknown names leave the event unhandled, so clicks meant for other named controls
            // keep their own behaviour.
            default:
                return;
        }
        // Reached only after a case ran, so handled clicks stop bubbling here.
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard navigation: Enter opens, Backspace goes up, and Alt with Left, Right or Up goes
    /// back, forward or up. Any other key is left alone.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Enter acts only on a focused list row (a ListViewItem is a ListBoxItem). Backspace is
        // ignored in text boxes so the search box can delete characters. Alt combinations arrive
        // as Key.System with the real key in SystemKey.
        if (e.Key == Key.Return && e.OriginalSource is ListBoxItem)
            OpenFrom((DependencyObject)e.OriginalSource, e);
        else if (e.Key == Key.Back && e.OriginalSource is not TextBox)
            Go(Model.GoUp());
        else if (e.Key == Key.System && Keyboard.Modifiers == ModifierKeys.Alt
            && e.SystemKey is Key.Left or Key.Right or Key.Up)
            Go(e.SystemKey == Key.Left ? Model.GoBack()
             : e.SystemKey == Key.Right ? Model.GoForward()
             : Model.GoUp());
        else
            return;
        // Only reached when one of the three branches acted.
        e.Handled = true;
    }

    /// <summary>
    /// Opens the entry a double click or Enter came from. Sources on or inside a row button find
    /// nothing, because that button's own click already acts.
    /// </summary>
    private void OpenFrom(DependencyObject source, RoutedEventArgs e)
    {
        var item = FindItem(source, stopAtButtons: true);
        if (item == null) return;
        Open(item);
        e.Handled = true;
    }

    /// <summary>Index of the favorite row a point lies in; the drop area for a new row counts as the index after the last row.</summary>
    private int? FindRow(DependencyObject source)
    {
        // Walks up to the favorite row under the pointer. Visual parents are used where possible;
        // logical parents cover content elements such as Run that have no visual parent.
        for (var current = source; current != null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            // The dashed drop zone counts as the row after the last one. Example: with 3 rows it
            // returns 3, so the favorite moves into a new fourth row.
            if (current is FrameworkElement { Name: "NewFavoriteRow" })
                return Model.FavoriteRows.Count;
            // A row's elements carry its StartPageFavoriteRow as DataContext; its position in
            // FavoriteRows is the row index.
            if (current is FrameworkElement { DataContext: StartPageFavoriteRow row })
                return Model.FavoriteRows.IndexOf(row);
        }
        // Null when the pointer is over neither a row nor the drop zone; DragOver then moves
        // nothing.
        return null;
    }

    /// <summary>
    /// Finds the StartPageItem a UI element belongs to by walking up the tree. Rows count through
    /// the ListBoxItem's DataContext, tiles through an OpenItem button's Tag. Null when neither is
    /// found.
    /// </summary>
    private static StartPageItem FindItem(DependencyObject source, bool stopAtButtons = false)
    {
        // Visual3D is tested as well because VisualTreeHelper walks 3D visuals too; other elements
        // fall back to their logical parent.
        for (var current = source; current != null; current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            // With stopAtButtons the search ends at the first button. So a double click or Enter
            // on a row's star or More button does not also open the row.
            if (stopAtButtons && current is ButtonBase) return null;
            // Rows activate on their whole area except the buttons, which act through their click handler.
            if (((current as ListBoxItem)?.DataContext) is StartPageItem item) return item;
            // Tiles are OpenItem buttons carrying their item in Tag. They are found even with
            // stopAtButtons off, as for menus and tooltips.
            if (current is ButtonBase { Name: "OpenItem", Tag: StartPageItem tileItem }) return tileItem;
        }
        return null;
    }

    /// <summary>
    /// Folders navigate inside the start page; files go to the host with the chosen open mode.
    /// Entries that are neither folders nor openable (CanOpen false) are ignored without a message.
    /// </summary>
    private void Open(StartPageItem item, StartPageOpenMode mode = StartPageOpenMode.Default)
    {
        if (item.IsFolder)
        {
            ShowFolder(item.Entry);
        }
        else if (item.CanOpen)
        {
            StartPageHost.Open(item.Entry, mode);
        }
    }

    /// <summary>
    /// Applies a navigation, then shows its list. Selects <paramref name="select"/> or the first item and
    /// moves keyboard focus there, so the keys act on the list that is shown.
    /// </summary>
    private async void Go(System.Threading.Tasks.Task navigation, string select = null)
    {
        // The method is async void, so this catch is where a failed navigation ends up: it is
        // logged, and the shown location stays as the model left it.
        try
        {
            await navigation;
            // Runs after the awaited navigation, so the list already holds the new items when
            // focus moves.
            FocusList(select);
        }
        catch (Exception exc)
        {
            Logger.Write("Start page could not change the shown location.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
        }
    }

    /// <summary>Shows a folder and selects the entry <paramref name="select"/> in it; warns when the folder is gone.</summary>
    private async void ShowFolder(StartPageEntry folder, string select = null)
    {
        // Async void like Go: any failure while listing the folder is logged here and goes no
        // further.
        try
        {
            // Navigate reports false when the folder no longer exists; the view then stays where
            // it was and only warns.
            if (await Model.Navigate(folder))
            {
                FocusList(select);
            }
            else
            {
                // The warning names the folder. Its text key differs for cloud and local folders,
                // and it shows for 10 seconds.
                ToastService.Show("StartPage_Title".Translate(), (folder.IsCloudFolder ? "StartPage_CloudFolderNotFound" : "StartPage_FolderNotFound").Translate(folder.Name), 10, ToastKind.Warning);
            }
        }
        catch (Exception exc)
        {
            Logger.Write($"Start page could not show the folder '{folder.Name}'.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
        }
    }

    /// <summary>Shows the folder that holds a file or folder and selects its entry.</summary>
    private void ShowContainingFolder(StartPageItem item)
    {
        // Null when the model cannot resolve a parent folder for this entry.
        var folder = Model.ContainingFolder(item.Entry);
        if (folder != null)
        {
            // The entry's Key is passed on so FocusList selects this entry once the parent folder
            // is listed.
            ShowFolder(folder, item.Entry.Key);
        }
        else
        {
            // Same warning as for a missing folder, but naming the entry's Location, because no
            // folder object exists.
            ToastService.Show("StartPage_Title".Translate(), (item.IsCloud ? "StartPage_CloudFolderNotFound" : "StartPage_FolderNotFound").Translate(item.Location), 10, ToastKind.Warning);
        }
    }

    /// <summary>
    /// Moves keyboard focus to the selected row, or the first one of the shown list, after render. No-op on
    /// the overview, which has no list. Selecting alone would let the start page's initial focus win and
    /// arrow keys and Enter would still act on the old list after a navigation.
    /// </summary>
    private void FocusList(string select)
    {
        // The overview has no item list, so nothing gets focus there.
        if (!Model.ShowList) return;
        var list = (ListView)Find("ItemList");
        // Layout is forced first so the freshly bound items have row containers before one is
        // looked up.
        list.UpdateLayout();
        // With no select key, or a key that is not listed, chosen stays null and the first item is
        // used below.
        var chosen = Model.Items.FirstOrDefault(item => item.Entry.Key == select);
        if (chosen != null)
        {
            list.SelectedItem = chosen;
            list.ScrollIntoView(chosen);
            // ScrollIntoView plus another pass makes the virtualized list create the chosen row's
            // container, which may sit far below the visible rows.
            list.UpdateLayout();
        }
        // Falls back to the first item. If the list is empty, or its row has no container, the
        // list itself takes focus so keys still act on it.
        var row = list.ItemContainerGenerator.ContainerFromItem(chosen ?? Model.Items.FirstOrDefault()) as ListViewItem;
        if (row != null) row.Focus();
        else list.Focus();
    }

    /// <summary>An empty menu anchored under <paramref name="target"/>, in the app's style with no drop shadow.</summary>
    private ContextMenu CreateMenu(FrameworkElement target)
    {
        // FindResource is called on the parsed Grid because the StartMenu style is defined in that
        // Grid's resources. The call throws if the key is missing.
        return new ContextMenu { PlacementTarget = target, Style = (Style)((FrameworkElement)Content).FindResource("StartMenu") };
    }

    /// <summary>
    /// Adds one styled entry. Disabled entries still show, dimmed by the StartMenuItem template,
    /// and their action cannot run.
    /// </summary>
    private void AddMenuItem(ContextMenu menu, object header, Action action, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            Style = (Style)((FrameworkElement)Content).FindResource("StartMenuItem")
        };
        // Each entry runs its action on click. The menu closes through the usual MenuItem
        // behaviour unless StaysOpenOnClick is set.
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Lists the crumb's subfolders as a dropdown under the crumb's arrow button. The menu is built
    /// only after the listing finishes, and failures are only logged.
    /// </summary>
    private async void ShowCrumbMenu(FrameworkElement target, StartPageCrumb crumb)
    {
        try
        {
            var folders = await Model.ListFolders(crumb);
            var menu = CreateMenu(target);
            foreach (var folder in folders)
            {
                // Each entry captures its own folder, since a foreach variable is fresh for every
                // pass, and navigates through ShowFolder with its missing-folder warning.
                AddMenuItem(menu, folder.Name, () => ShowFolder(folder));
            }
            // An empty listing still shows a menu, holding one disabled entry, so the click gets a
            // visible answer.
            if (folders.Count == 0)
            {
                AddMenuItem(menu, "StartPage_NoSubfolders".Translate(), () => { }, enabled: false);
            }
            // Opening the menu places it at PlacementTarget, the button that was clicked.
            menu.IsOpen = true;
        }
        catch (Exception exc)
        {
            Logger.Write($"Start page could not list the subfolders of '{crumb.Name}'.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
        }
    }

    /// <summary>
    /// Builds the context menu of an entry. Folders get open, explorer, path, root removal and
    /// favorite entries. Files get the open variants, locate and share entries, favorite entries
    /// and recent removal, with entries disabled when they cannot apply.
    /// </summary>
    private void ShowMenu(FrameworkElement target, StartPageItem item)
    {
        var entry = item.Entry;
        var menu = CreateMenu(target);
        var separatorStyle = (Style)((FrameworkElement)Content).FindResource("StartMenuSeparator");
        // Local shortcuts: Add takes a translation key instead of text, and Separator uses the
        // menu separator style looked up once above.
        void Add(string key, Action action, bool enabled = true) => AddMenuItem(menu, key.Translate(), action, enabled);
        void Separator() => menu.Items.Add(new System.Windows.Controls.Separator { Style = separatorStyle });

        // Favorite command and, for favorites, the color chips; the menu stays open until a color is picked.
        void AddFavoriteItems()
        {
            // The label switches between add and remove by the current state. The toggle goes
            // through SaveFavorites so a failed save rolls the screen back.
            Add(item.IsFavorite ? "StartPage_MenuRemoveFavorite" : "StartPage_MenuAddFavorite",
                () => SaveFavorites(() => Model.ToggleFavorite(item)));
            if (item.IsFavorite)
            {
                // The chip row sits in a MenuItem with StaysOpenOnClick, so clicks between chips
                // do not close the menu. Each chip closes it itself after a pick.
                var colorItem = new MenuItem { Header = CreateColorRow(menu, item), StaysOpenOnClick = true };
                colorItem.Style = (Style)((FrameworkElement)Content).FindResource("StartMenuItem");
                menu.Items.Add(colorItem);
            }
        }

        // Folder entries end after their own short menu and never reach the file open modes below.
        if (entry.IsFolder)
        {
            Add("StartPage_MenuOpen", () => Open(item));
            // Cloud folders have no file-system path, so explorer and copy-path entries appear
            // only for local folders.
            if (!entry.IsCloudFolder)
            {
                // The path is quoted so folders with spaces reach explorer as one argument.
                Add("StartPage_MenuOpenInExplorer", () => Start("explorer.exe", $"\"{entry.Path}\""));
                Add("StartPage_MenuCopyPath", () => Clipboard.SetText(entry.Path));
            }
            // Only configured root folders can be removed. Stored entries are compared with a
            // trailing backslash trimmed and without regard to case; for example, stored
            // "D:\Projects\" matches an entry path of "D:\Projects".
            if (Model.IsRootFolder(entry))
            {
                Add("StartPage_RemoveFolder", () => ChangeFolders(folders => folders.RemoveAll(folder => string.Equals(folder.TrimEnd('\\'), entry.Path, StringComparison.OrdinalIgnoreCase))));
            }
            Separator();
            AddFavoriteItems();
            menu.IsOpen = true;
            return;
        }

        // Open and every open variant are shown for all files but enabled only when CanOpen, so a
        // deleted file still lists its options in a disabled state.
        Add("StartPage_MenuOpen", () => Open(item), item.CanOpen);
        // Workset choices apply to projects only; each maps to its own StartPageOpenMode.
        if (entry.Kind == StartPageItemKind.Project)
        {
            Add("StartPage_MenuWorksetsAll", () => Open(item, StartPageOpenMode.AllWorksets), item.CanOpen);
            Add("StartPage_MenuWorksetsEditable", () => Open(item, StartPageOpenMode.EditableWorksets), item.CanOpen);
            Add("StartPage_MenuWorksetsLastViewed", () => Open(item, StartPageOpenMode.LastViewedWorksets), item.CanOpen);
            Add("StartPage_MenuWorksetsSpecify", () => Open(item, StartPageOpenMode.SpecifyWorksets), item.CanOpen);
        }
        Add("StartPage_MenuOpenAudit", () => Open(item, StartPageOpenMode.Audit), item.CanOpen);
        // The detach option is shown for projects unless Workshared is false.
        if (entry.Kind == StartPageItemKind.Project && entry.Workshared != false)
        {
            Add("StartPage_MenuOpenDetached", () => Open(item, StartPageOpenMode.Detached), item.CanOpen);
        }
        // Opening without links applies to cloud files and needs both CanOpen and
        // OpenOptionsExtensions.CanSkipLinks.
        if (entry.IsCloud)
        {
            Add("StartPage_MenuOpenWithoutLinks", () => Open(item, StartPageOpenMode.WithoutLinks), item.CanOpen && OpenOptionsExtensions.CanSkipLinks);
        }
        // Link selection is offered for local files whose name ends in .rvt, ignoring case.
        if (!entry.IsCloud && entry.Name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
        {
            Add("StartPage_MenuOpenSelectLinks", () => Open(item, StartPageOpenMode.SelectLinks), item.CanOpen);
        }
        // Shown only when the item reports a moved central model; the host gets the entry and the
        // item's CentralPath.
        if (item.IsCentralMoved)
        {
            Add("StartPage_MenuRepairCentral", () => StartPageHost.RepairCentral(entry, item.CentralPath), item.CanOpen);
        }
        Separator();
        // "Show folder" is left out when the list already shows folder contents, since the entry
        // is then already in its folder.
        if (!Model.ShowsFolderContent)
        {
            Add("StartPage_MenuShowFolder", () => ShowContainingFolder(item));
        }
        // Publishing needs a cloud ItemId and viewing online needs a WebUrl; without them the
        // entries show disabled.
        if (entry.IsCloud)
        {
            Add("StartPage_MenuPublish", () => StartPageHost.Publish(entry, withoutLinks: false), entry.ItemId != null);
            Add("StartPage_MenuPublishWithoutLinks", () => StartPageHost.Publish(entry, withoutLinks: true), entry.ItemId != null);
            Add("StartPage_MenuViewOnline", () => Start(entry.WebUrl), entry.WebUrl != null);
        }
        else
        {
            // explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted for spaces.
            Add("StartPage_MenuShowInExplorer", () => Start("explorer.exe", $"/select,\"{entry.Path}\""));
            Add("StartPage_MenuCopyPath", () => Clipboard.SetText(entry.Path));
        }
        Separator();
        AddFavoriteItems();
        // Removal from recents is offered only when this very item is in the Recent collection.
        if (Model.Recent.Contains(item))
        {
            Add("StartPage_MenuRemoveRecent", () => RemoveRecent(item));
        }
        // Opens at the clicked button or row that ShowMenu received as target.
        menu.IsOpen = true;
    }

    /// <summary>Color chips in a menu row under the favorite commands; clicking one colors the card and closes the menu.</summary>
    private StackPanel CreateColorRow(ContextMenu menu, StartPageItem item)
    {
        // Row layout: a label, then one 16 px chip per color name, with "no color" first.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "StartPage_MenuColor".Translate(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        // A null name is prepended and stands for "no color"; the others come from FavoriteColors
        // in its key order.
        foreach (var name in new string[] { null }.Concat(StartPageItem.FavoriteColors.Keys))
        {
            // Chip look: the null chip is transparent and every other chip filled with its color.
            // The border is 2 for the favorite's current color, 1 for the null chip otherwise, and
            // 0 for the rest. For example, an uncolored favorite shows the null chip with a 2
            // border. The tooltip key is StartPage_ColorNone or "StartPage_Color" plus the name.
            var chip = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Background = name == null ? Brushes.Transparent : new SolidColorBrush(StartPageItem.FavoriteColors[name]),
                BorderBrush = (Brush)((FrameworkElement)Content).FindResource("InkMuted"),
                BorderThickness = new Thickness(name == item.ColorName ? 2 : name == null ? 1 : 0),
                ToolTip = (name == null ? "StartPage_ColorNone" : "StartPage_Color" + name).Translate()
            };
            // Closes the menu before saving, so an error toast does not appear under an open menu.
            // The name was captured per chip, so null clears the color.
            chip.MouseLeftButtonUp += (_, _) =>
            {
                menu.IsOpen = false;
                SaveFavorites(() => Model.SetFavoriteColor(item, name));
            };
            row.Children.Add(chip);
        }
        return row;
    }

    /// <summary>
    /// Launches through the shell, which lets both "explorer.exe" with arguments and a bare web URL
    /// start. A null argument becomes an empty one, and launch failures are only logged.
    /// </summary>
    private static void Start(string file, string arguments = null)
    {
        try
        {
            Process.Start(new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = true });
        }
        catch (Exception exc)
        {
            Logger.Write($"Start page could not start '{file}'.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
        }
    }

    /// <summary>
    /// Asks for a folder owned by the start page's window. Null or an empty result means the dialog
    /// was cancelled, and nothing changes.
    /// </summary>
    private void AddFolder()
    {
        var folder = FileDialogHelper.SelectFolder("StartPageFolder", "StartPage_AddFolder", string.Empty, Window.GetWindow(this));
        if (!string.IsNullOrEmpty(folder))
        {
            ChangeFolders(folders => folders.Add(folder));
        }
    }

    /// <summary>Applies a change of the folder list, picks up the new folders and starts indexing them.</summary>
    private void ChangeFolders(Action<List<string>> change)
    {
        // Order matters: the store applies the change to its folder list, the model then reloads
        // the folders from it, and finally the host re-indexes so searches cover the new set. A
        // failure at any step is logged and skips the rest.
        try
        {
            StartPageStore.ChangeFolders(change);
            Model.LoadFolders();
            StartPageHost.RefreshIndex();
        }
        catch (Exception exc)
        {
            Logger.Write("Start page folder list could not be saved.", LogLevel.Error);
            Logger.Write(exc, LogLevel.Error);
        }
    }

    /// <summary>
    /// Column set of the overview's recent list and of the item list by default. Each property
    /// builds fresh markup, so every placeholder gets its own GridView instance when parsed.
    /// </summary>
    private static string MixedColumns => Columns(NameColumn, TextColumn("Modified", nameof(StartPageItem.ModifiedText)), TextColumn("Type", nameof(StartPageItem.TypeText)), TextColumn("Size", nameof(StartPageItem.SizeText)), VersionColumn);
    /// <summary>
    /// Local folder listing, chosen when ColumnSet is Files: adds created date and owner.
    /// </summary>
    private static string FileColumns => Columns(NameColumn, TextColumn("Created", nameof(StartPageItem.CreatedText)), TextColumn("Modified", nameof(StartPageItem.ModifiedText)), TextColumn("Type", nameof(StartPageItem.TypeText)), TextColumn("Size", nameof(StartPageItem.SizeText)), TextColumn("Owner", nameof(StartPageItem.Owner)), VersionColumn);
    /// <summary>
    /// Cloud listing, chosen when ColumnSet is Cloud: adds modified by, publish status, published
    /// date and published by.
    /// </summary>
    private static string CloudColumns => Columns(NameColumn, TextColumn("Modified", nameof(StartPageItem.ModifiedText)), TextColumn("ModifiedBy", nameof(StartPageItem.ModifiedBy)), PublishStatusColumn, TextColumn("Published", nameof(StartPageItem.PublishedText)), TextColumn("PublishedBy", nameof(StartPageItem.PublishedBy)), VersionColumn);
    /// <summary>
    /// The name column shows the NameCell template with icon, name, optional location, hint and
    /// heat bar. Focusable is off so Tab moves between rows, not cells.
    /// </summary>
    private static string NameColumn => Column("Name", @"<ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource NameCell}"" Focusable=""False"" />");
    /// <summary>
    /// Version badges plus cloud, workshared and moved-central chips, drawn by the BadgesTemplate
    /// that favorite cards also use.
    /// </summary>
    private static string VersionColumn => Column("Version", @"<ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource BadgesTemplate}"" Focusable=""False"" VerticalAlignment=""Center"" />");
    /// <summary>
    /// The publish status text takes the folder color while IsPublishPending is true.
    /// </summary>
    private static string PublishStatusColumn => Column("PublishStatus", @"<TextBlock Text=""{Binding PublishStatusText}"">
  <TextBlock.Style>
    <Style TargetType=""TextBlock"" BasedOn=""{StaticResource Cell}"">
      <Style.Triggers><DataTrigger Binding=""{Binding IsPublishPending}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource FolderBrush}"" /></DataTrigger></Style.Triggers>
    </Style>
  </TextBlock.Style>
</TextBlock>");
    /// <summary>
    /// Because the string is interpolated, doubled braces come out single. For example,
    /// TextColumn("Size", "SizeText") yields &lt;TextBlock Text="{Binding SizeText}"
    /// Style="{StaticResource Cell}" /&gt;, with Size as its sort key.
    /// </summary>
    private static string TextColumn(string sort, string property) => Column(sort, $@"<TextBlock Text=""{{Binding {property}}}"" Style=""{{StaticResource Cell}}"" />");
    /// <summary>
    /// Wraps the columns in a GridView with the shared header style.
    /// </summary>
    private static string Columns(params string[] columns) => $@"<GridView ColumnHeaderContainerStyle=""{{StaticResource ColumnHeader}}"">{string.Concat(columns)}</GridView>";
    /// <summary>
    /// One Auto-width column, so FitColumns treats it as auto. The sort key does three jobs: header
    /// Tag for OnClick, label key for the constructor's regex, and index into the view model's
    /// SortGlyphs. For example, "Modified" gives Tag="Modified", [[StartPage_ColumnModified]] and
    /// SortGlyphs[Modified].
    /// </summary>
    private static string Column(string sort, string cell) => $@"<GridViewColumn Width=""Auto"">
  <GridViewColumn.Header>
    <GridViewColumnHeader Tag=""{sort}"">
      <StackPanel Orientation=""Horizontal"">
        <TextBlock Text=""[[StartPage_Column{sort}]]"" />
        <TextBlock Style=""{{StaticResource SortArrow}}"" Text=""{{Binding DataContext.SortGlyphs[{sort}], RelativeSource={{RelativeSource AncestorType=ListView}}}}"" />
      </StackPanel>
    </GridViewColumnHeader>
  </GridViewColumn.Header>
  <GridViewColumn.CellTemplate><DataTemplate>{cell}</DataTemplate></GridViewColumn.CellTemplate>
</GridViewColumn>";

    /// <summary>
    /// A plain verbatim string, so {{Styles}}, {{MixedColumns}}, {{FileColumns}} and
    /// {{CloudColumns}} stay doubled for the constructor's Replace calls, which swap every
    /// occurrence. Button names here match the OnClick cases. The x:Name values FavoriteCards,
    /// FavoriteNav, RecentList and ItemList are looked up by code, and NewFavoriteRow is matched by
    /// name in FindRow. The location line in a row shows only when its ListView Tag is "Location":
    /// always in the recent list, and in the item list only while searching.
    /// </summary>
    private const string Layout = @"<Grid xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
      Background=""{DynamicResource Page}"" TextElement.Foreground=""{DynamicResource Ink}"" TextElement.FontSize=""13"">
  <Grid.Resources>
   <ResourceDictionary>
    <ResourceDictionary.MergedDictionaries><ResourceDictionary Source=""{{Styles}}"" /></ResourceDictionary.MergedDictionaries>
    <BooleanToVisibilityConverter x:Key=""Visible"" />
    <!-- The start page has its own calm palette with clear contrast; states and kinds use fixed colours. -->
    <SolidColorBrush x:Key=""Page"" Color=""#1E1F22"" />
    <SolidColorBrush x:Key=""Side"" Color=""#18191B"" />
    <SolidColorBrush x:Key=""Card"" Color=""#26282C"" />
    <SolidColorBrush x:Key=""Hover"" Color=""#2B2E33"" />
    <SolidColorBrush x:Key=""Selected"" Color=""#353940"" />
    <SolidColorBrush x:Key=""Line"" Color=""#33363B"" />
    <SolidColorBrush x:Key=""Ink"" Color=""#EDEEF0"" />
    <SolidColorBrush x:Key=""InkMuted"" Color=""#A3A8B0"" />
    <SolidColorBrush x:Key=""InkFaint"" Color=""#757A83"" />
    <SolidColorBrush x:Key=""FavoriteStar"" Color=""#FFC83D"" />
    <SolidColorBrush x:Key=""ProjectBrush"" Color=""#5AA9E6"" />
    <SolidColorBrush x:Key=""FamilyBrush"" Color=""#6CC46A"" />
    <SolidColorBrush x:Key=""TemplateBrush"" Color=""#B48CF2"" />
    <SolidColorBrush x:Key=""FolderBrush"" Color=""#E8B84A"" />
    <SolidColorBrush x:Key=""CloudBrush"" Color=""#5AA2F0"" />
    <SolidColorBrush x:Key=""CloudTint"" Color=""#335AA2F0"" />
    <SolidColorBrush x:Key=""WarningBrush"" Color=""#F0A23C"" />
    <SolidColorBrush x:Key=""WarningTint"" Color=""#33F0A23C"" />
    <SolidColorBrush x:Key=""MissingBrush"" Color=""#E5534B"" />
    <Style x:Key=""Glyph"" TargetType=""TextBlock"">
      <Setter Property=""FontFamily"" Value=""Segoe Fluent Icons, Segoe MDL2 Assets"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""SectionHeader"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""15"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Margin"" Value=""0,0,0,12"" />
    </Style>
    <Style x:Key=""SideHeader"" TargetType=""TextBlock"">
      <Setter Property=""FontSize"" Value=""11"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkFaint}"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""20,9,0,0"" />
    </Style>
    <Style x:Key=""Muted"" TargetType=""TextBlock"">
      <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
      <Setter Property=""TextTrimming"" Value=""CharacterEllipsis"" />
    </Style>
    <!-- Name and location of entries; deleted files and folders show struck through in red. -->
    <Style x:Key=""EntryText"" TargetType=""TextBlock"">
      <Setter Property=""TextTrimming"" Value=""CharacterEllipsis"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMissing}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource MissingBrush}"" /><Setter Property=""TextDecorations"" Value=""Strikethrough"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""EntryMuted"" TargetType=""TextBlock"" BasedOn=""{StaticResource Muted}"">
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMissing}"" Value=""True""><Setter Property=""Foreground"" Value=""{StaticResource MissingBrush}"" /><Setter Property=""TextDecorations"" Value=""Strikethrough"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""Cell"" TargetType=""TextBlock"" BasedOn=""{StaticResource Muted}"">
      <Setter Property=""FontSize"" Value=""12"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""SortArrow"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""FontSize"" Value=""9"" />
      <Setter Property=""Margin"" Value=""6,1,0,0"" />
    </Style>
    <!-- Expand state of a collapsible side bar section, given as Tag. -->
    <Style x:Key=""Chevron"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""FontSize"" Value=""9"" />
      <Setter Property=""Margin"" Value=""8,0,0,0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkFaint}"" />
      <Setter Property=""Text"" Value=""&#xE76C;"" />
      <Style.Triggers><DataTrigger Binding=""{Binding Tag, RelativeSource={RelativeSource Self}}"" Value=""True""><Setter Property=""Text"" Value=""&#xE70D;"" /></DataTrigger></Style.Triggers>
    </Style>
    <Style x:Key=""KindIcon"" TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
      <Setter Property=""Text"" Value=""{Binding KindGlyph}"" />
      <Setter Property=""Foreground"" Value=""{StaticResource ProjectBrush}"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Family""><Setter Property=""Foreground"" Value=""{StaticResource FamilyBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Template""><Setter Property=""Foreground"" Value=""{StaticResource TemplateBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""Folder""><Setter Property=""Foreground"" Value=""{StaticResource FolderBrush}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding KindGroup}"" Value=""CloudFolder""><Setter Property=""Foreground"" Value=""{StaticResource CloudBrush}"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <!-- The Telretia button styles only present text; tiles and navigation rows need composed content. Hover lights the tile in its border colour. -->
    <Style x:Key=""TileButton"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Background"" Value=""{StaticResource Card}"" />
      <Setter Property=""BorderBrush"" Value=""{StaticResource Line}"" />
      <Setter Property=""Padding"" Value=""12"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""Cursor"" Value=""Hand"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""2"">
              <Grid>
                <Border x:Name=""Glow"" Background=""{TemplateBinding BorderBrush}"" Opacity=""0"" />
                <ContentPresenter Margin=""{TemplateBinding Padding}"" VerticalAlignment=""Center"" />
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.12"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.12"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Glow"" Property=""Opacity"" Value=""0.22"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.45"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""FlatButton"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Background"" Value=""Transparent"" />
      <Setter Property=""Padding"" Value=""8,6"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""Bd"" Background=""{TemplateBinding Background}"" CornerRadius=""2"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.35"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Create/open tile: BorderBrush is the kind colour of fill, edge and icon, Tag the kind glyph. -->
    <Style x:Key=""CreateTile"" TargetType=""Button"" BasedOn=""{StaticResource TileButton}"">
      <Setter Property=""Height"" Value=""48"" />
      <Setter Property=""Margin"" Value=""0,0,0,4"" />
      <Setter Property=""Padding"" Value=""0,0,12,0"" />
      <Setter Property=""FontSize"" Value=""14"" />
      <Setter Property=""FontWeight"" Value=""SemiBold"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Grid>
              <Border x:Name=""Fill"" Background=""{TemplateBinding BorderBrush}"" CornerRadius=""2"" Opacity=""0.1"" />
              <Border x:Name=""Edge"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""1"" CornerRadius=""2"" Opacity=""0.45"" />
              <DockPanel>
                <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource Glyph}"" Text=""{TemplateBinding Tag}"" Foreground=""{TemplateBinding BorderBrush}"" FontSize=""16"" FontWeight=""Normal"" Width=""16"" TextAlignment=""Center"" Margin=""20,0,12,0"" />
                <ContentPresenter Margin=""{TemplateBinding Padding}"" HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
              </DockPanel>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Fill"" Property=""Opacity"" Value=""0.18"" /><Setter TargetName=""Edge"" Property=""Opacity"" Value=""0.8"" /></Trigger>
              <Trigger Property=""IsKeyboardFocused"" Value=""True""><Setter TargetName=""Edge"" Property=""Opacity"" Value=""1"" /></Trigger>
              <Trigger Property=""IsPressed"" Value=""True""><Setter TargetName=""Fill"" Property=""Opacity"" Value=""0.26"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""ToolButton"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Margin"" Value=""0,0,4,0"" />
      <Setter Property=""Width"" Value=""32"" />
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""0"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Center"" />
    </Style>
    <Style x:Key=""CrumbButton"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Padding"" Value=""8,0"" />
      <Setter Property=""Height"" Value=""24"" />
    </Style>
    <Style x:Key=""SideRow"" TargetType=""Button"" BasedOn=""{StaticResource FlatButton}"">
      <Setter Property=""Height"" Value=""32"" />
      <Setter Property=""Padding"" Value=""8,0"" />
    </Style>
    <Style x:Key=""Marker"" TargetType=""Border"">
      <Setter Property=""DockPanel.Dock"" Value=""Left"" />
      <Setter Property=""Width"" Value=""3"" />
      <Setter Property=""Height"" Value=""16"" />
      <Setter Property=""Margin"" Value=""0,0,9,0"" />
    </Style>
    <Style x:Key=""SideLine"" TargetType=""Border"">
      <Setter Property=""Height"" Value=""1"" />
      <Setter Property=""Margin"" Value=""8"" />
      <Setter Property=""Background"" Value=""{StaticResource Line}"" />
    </Style>
    <Style x:Key=""Badge"" TargetType=""Border"">
      <Setter Property=""CornerRadius"" Value=""2"" />
      <Setter Property=""Padding"" Value=""6,2"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Background"" Value=""{StaticResource Selected}"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsOlder}"" Value=""True""><Setter Property=""Background"" Value=""{DynamicResource Status.Warning.Background}"" /></DataTrigger>
        <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""Background"" Value=""{DynamicResource Text.Disabled}"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <Style x:Key=""Chip"" TargetType=""Border"">
      <Setter Property=""CornerRadius"" Value=""2"" />
      <Setter Property=""Padding"" Value=""6,2"" />
      <Setter Property=""Margin"" Value=""4,0,0,0"" />
      <Setter Property=""VerticalAlignment"" Value=""Center"" />
      <Setter Property=""Background"" Value=""{StaticResource Selected}"" />
    </Style>
    <!-- Version, cloud and worksharing state, shared by rows and cards. -->
    <DataTemplate x:Key=""BadgesTemplate"">
      <StackPanel Orientation=""Horizontal"" TextElement.FontSize=""10"">
        <Border Style=""{StaticResource Badge}"" Visibility=""{Binding HasVersion, Converter={StaticResource Visible}}""><TextBlock Text=""{Binding VersionText}"" FontWeight=""SemiBold"" /></Border>
        <Border Style=""{StaticResource Chip}"" Background=""{StaticResource CloudTint}"" Visibility=""{Binding IsCloud, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_CloudTooltip]]"">
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE753;"" Margin=""0,0,4,0"" Foreground=""{StaticResource CloudBrush}"" /><TextBlock Text=""[[StartPage_CloudBadge]]"" /></StackPanel>
        </Border>
        <Border Style=""{StaticResource Chip}"" Visibility=""{Binding IsWorkshared, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_WorksharedTooltip]]"">
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE716;"" Margin=""0,0,4,0"" /><TextBlock Text=""[[StartPage_WorksharedBadge]]"" /></StackPanel>
        </Border>
        <Border Style=""{StaticResource Chip}"" Background=""{StaticResource WarningTint}"" Visibility=""{Binding IsCentralMoved, Converter={StaticResource Visible}}"">
          <Border.ToolTip><TextBlock><Run Text=""[[StartPage_CentralMovedTooltip]]"" /><LineBreak /><Run Text=""{Binding CentralPath, Mode=OneWay}"" /></TextBlock></Border.ToolTip>
          <StackPanel Orientation=""Horizontal""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE7BA;"" Margin=""0,0,4,0"" Foreground=""{StaticResource WarningBrush}"" /><TextBlock Text=""[[StartPage_CentralMovedBadge]]"" /></StackPanel>
        </Border>
      </StackPanel>
    </DataTemplate>
    <!-- Name, location in search results and the recent list, and version hints; the bar shows how often files were opened from here. -->
    <DataTemplate x:Key=""NameCell"">
      <Grid MinHeight=""36"">
        <Grid.ColumnDefinitions><ColumnDefinition Width=""6"" /><ColumnDefinition Width=""28"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>
        <Grid.ToolTip>
          <ToolTip>
            <StackPanel MaxWidth=""360"">
              <Border Background=""White"" CornerRadius=""2"" Padding=""4"" Margin=""0,0,0,8"" HorizontalAlignment=""Left"" Visibility=""{Binding HasPreview, Converter={StaticResource Visible}}"">
                <Image Source=""{Binding Preview}"" Width=""128"" Height=""128"" Stretch=""Uniform"" />
              </Border>
              <TextBlock Text=""{Binding Name}"" FontWeight=""SemiBold"" TextWrapping=""Wrap"" />
              <TextBlock Text=""{Binding Location}"" TextWrapping=""Wrap"" />
              <TextBlock Text=""{Binding HeatTooltip}"" Margin=""0,4,0,0"" Visibility=""{Binding HasHeat, Converter={StaticResource Visible}}"" />
              <TextBlock Text=""[[StartPage_MissingTooltip]]"" Margin=""0,4,0,0"" Foreground=""{StaticResource MissingBrush}"" Visibility=""{Binding IsMissing, Converter={StaticResource Visible}}"" />
            </StackPanel>
          </ToolTip>
        </Grid.ToolTip>
        <Border Width=""3"" Margin=""0,8"" HorizontalAlignment=""Left"" Background=""{Binding HeatBrush}"" Visibility=""{Binding HasHeat, Converter={StaticResource Visible}}"" />
        <TextBlock Grid.Column=""1"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""16"" TextAlignment=""Center"" HorizontalAlignment=""Left"" />
        <StackPanel Grid.Column=""2"" VerticalAlignment=""Center"" Margin=""0,4,8,4"">
          <TextBlock Text=""{Binding Name}"" Style=""{StaticResource EntryText}"" />
          <TextBlock Text=""{Binding Location}"" FontSize=""11"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource EntryMuted}"">
                <Setter Property=""Visibility"" Value=""Collapsed"" />
                <Style.Triggers>
                  <DataTrigger Binding=""{Binding Tag, RelativeSource={RelativeSource AncestorType=ListView}}"" Value=""Location""><Setter Property=""Visibility"" Value=""Visible"" /></DataTrigger>
                </Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
          <TextBlock Text=""{Binding Hint}"" FontSize=""11"" TextWrapping=""Wrap"" Foreground=""{DynamicResource Status.Warning.Background}"" Visibility=""{Binding HasHint, Converter={StaticResource Visible}}"" />
        </StackPanel>
      </Grid>
    </DataTemplate>
    <!-- Shown on the hovered or selected row only, like in the Explorer; a favorite keeps its star. -->
    <Style x:Key=""RowAction"" TargetType=""Button"" BasedOn=""{StaticResource ToolButton}"">
      <Setter Property=""Width"" Value=""30"" />
      <Setter Property=""Height"" Value=""30"" />
      <Setter Property=""Opacity"" Value=""0"" />
      <Style.Triggers>
        <DataTrigger Binding=""{Binding IsMouseOver, RelativeSource={RelativeSource AncestorType=ListViewItem}}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger>
        <DataTrigger Binding=""{Binding IsSelected, RelativeSource={RelativeSource AncestorType=ListViewItem}}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger>
      </Style.Triggers>
    </Style>
    <DataTemplate x:Key=""ActionsCell"">
      <StackPanel Orientation=""Horizontal"">
        <Button x:Name=""Favorite"" Tag=""{Binding}"" ToolTip=""[[StartPage_FavoriteTooltip]]"" VerticalAlignment=""Center"">
          <Button.Style>
            <Style TargetType=""Button"" BasedOn=""{StaticResource RowAction}"">
              <Style.Triggers><DataTrigger Binding=""{Binding IsFavorite}"" Value=""True""><Setter Property=""Opacity"" Value=""1"" /></DataTrigger></Style.Triggers>
            </Style>
          </Button.Style>
          <TextBlock IsHitTestVisible=""False"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource Glyph}"">
                <Setter Property=""Text"" Value=""&#xE734;"" />
                <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
                <Style.Triggers>
                  <DataTrigger Binding=""{Binding IsFavorite}"" Value=""True""><Setter Property=""Text"" Value=""&#xE735;"" /><Setter Property=""Foreground"" Value=""{StaticResource FavoriteStar}"" /></DataTrigger>
                </Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
        </Button>
        <Button x:Name=""More"" Tag=""{Binding}"" Style=""{StaticResource RowAction}"" ToolTip=""[[StartPage_MoreTooltip]]"" VerticalAlignment=""Center"">
          <TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE712;"" IsHitTestVisible=""False"" />
        </Button>
      </StackPanel>
    </DataTemplate>
    <Style x:Key=""ColumnHeader"" TargetType=""GridViewColumnHeader"">
      <Setter Property=""Padding"" Value=""4,0,8,0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource InkMuted}"" />
      <Setter Property=""FontSize"" Value=""12"" />
      <Setter Property=""HorizontalContentAlignment"" Value=""Left"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""GridViewColumnHeader"">
            <Grid>
              <Border x:Name=""Bd"" Background=""Transparent"" BorderBrush=""{StaticResource Line}"" BorderThickness=""0,0,0,1"" Padding=""{TemplateBinding Padding}"" Height=""32"">
                <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}"" VerticalAlignment=""Center"" />
              </Border>
              <Thumb x:Name=""PART_HeaderGripper"" HorizontalAlignment=""Right"" Width=""9"" Margin=""0,0,-4,0"" Cursor=""SizeWE"">
                <Thumb.Template>
                  <ControlTemplate TargetType=""Thumb""><Border Background=""Transparent""><Rectangle Width=""1"" Margin=""0,8"" Fill=""{StaticResource Line}"" /></Border></ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Grid>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""Tag"" Value=""Name""><Setter Property=""Padding"" Value=""8,0,8,0"" /></Trigger>
              <Trigger Property=""Role"" Value=""Padding""><Setter TargetName=""PART_HeaderGripper"" Property=""Visibility"" Value=""Collapsed"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Subtle selection and hover; the row actions stay at the right edge outside the columns; often used entries keep a faint tint of their heat colour. -->
    <Style x:Key=""EntryRow"" TargetType=""ListViewItem"">
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch"" />
      <Setter Property=""FocusVisualStyle"" Value=""{x:Null}"" />
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ListViewItem"">
            <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""2"">
              <Grid>
                <Grid.ColumnDefinitions><ColumnDefinition Width=""*"" /><ColumnDefinition Width=""Auto"" /></Grid.ColumnDefinitions>
                <Border Grid.ColumnSpan=""2"" Background=""{Binding HeatTint}"" CornerRadius=""2"" />
                <GridViewRowPresenter Content=""{TemplateBinding Content}"" Columns=""{TemplateBinding GridView.ColumnCollection}"" VerticalAlignment=""Center"" />
                <ContentPresenter Grid.Column=""1"" Content=""{TemplateBinding Content}"" ContentTemplate=""{StaticResource ActionsCell}"" Margin=""8,0,4,0"" />
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Hover}"" /></Trigger>
              <Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""Opacity"" Value=""0.45"" /></DataTrigger>
              <DataTrigger Binding=""{Binding IsEmpty}"" Value=""True""><Setter Property=""Opacity"" Value=""0.5"" /></DataTrigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""EntryList"" TargetType=""ListView"">
      <Setter Property=""Background"" Value=""Transparent"" />
      <Setter Property=""BorderThickness"" Value=""0"" />
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""ItemContainerStyle"" Value=""{StaticResource EntryRow}"" />
      <Setter Property=""TextSearch.TextPath"" Value=""Name"" />
      <Setter Property=""VirtualizingPanel.IsVirtualizing"" Value=""True"" />
      <Setter Property=""VirtualizingPanel.VirtualizationMode"" Value=""Recycling"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ListView"">
            <ScrollViewer Style=""{DynamicResource {x:Static GridView.GridViewScrollViewerStyleKey}}"" Focusable=""False""><ItemsPresenter /></ScrollViewer>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenu"" TargetType=""ContextMenu"">
      <Setter Property=""HasDropShadow"" Value=""False"" />
      <Setter Property=""MinWidth"" Value=""260"" />
      <Setter Property=""MaxHeight"" Value=""520"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ContextMenu"">
            <Border Background=""{StaticResource Card}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""1"" CornerRadius=""2"" Padding=""0,4"">
              <ScrollViewer VerticalScrollBarVisibility=""Auto""><ItemsPresenter /></ScrollViewer>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenuItem"" TargetType=""MenuItem"">
      <Setter Property=""Foreground"" Value=""{StaticResource Ink}"" />
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""MenuItem"">
            <Border x:Name=""Bd"" Background=""Transparent"" CornerRadius=""2"" Padding=""12,6"" Margin=""4,0"">
              <ContentPresenter ContentSource=""Header"" RecognizesAccessKey=""False"" />
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsHighlighted"" Value=""True""><Setter TargetName=""Bd"" Property=""Background"" Value=""{StaticResource Selected}"" /></Trigger>
              <Trigger Property=""IsEnabled"" Value=""False""><Setter Property=""Opacity"" Value=""0.4"" /></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""StartMenuSeparator"" TargetType=""Separator"">
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Separator""><Border Height=""1"" Margin=""0,4"" Background=""{StaticResource Line}"" /></ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <!-- Favorite card with the preview Revit saves in the file, otherwise the kind icon. -->
    <DataTemplate x:Key=""CardTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" Width=""288"" Height=""80"" Margin=""0,0,8,8"" Padding=""12"" ToolTip=""{Binding Location}"">
        <Button.Style>
          <Style TargetType=""Button"" BasedOn=""{StaticResource TileButton}"">
            <Style.Triggers>
              <!-- Deleted favorites stay enabled, so the context menu can remove them; opening checks CanOpen. -->
              <DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""IsEnabled"" Value=""False"" /></DataTrigger>
              <Trigger Property=""IsMouseOver"" Value=""True""><Setter Property=""BorderBrush"" Value=""{StaticResource InkFaint}"" /></Trigger>
              <DataTrigger Binding=""{Binding HasColor}"" Value=""True""><Setter Property=""Background"" Value=""{Binding TintBrush}"" /><Setter Property=""BorderBrush"" Value=""{Binding ColorBrush}"" /></DataTrigger>
            </Style.Triggers>
          </Style>
        </Button.Style>
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width=""56"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>
          <Border Width=""56"" Height=""56"" CornerRadius=""2"" Background=""White"" Padding=""2"" Visibility=""{Binding HasPreview, Converter={StaticResource Visible}}"">
            <Image Source=""{Binding Preview}"" Stretch=""Uniform"" />
          </Border>
          <TextBlock FontSize=""26"" HorizontalAlignment=""Center"">
            <TextBlock.Style>
              <Style TargetType=""TextBlock"" BasedOn=""{StaticResource KindIcon}"">
                <Style.Triggers><DataTrigger Binding=""{Binding HasPreview}"" Value=""True""><Setter Property=""Visibility"" Value=""Collapsed"" /></DataTrigger></Style.Triggers>
              </Style>
            </TextBlock.Style>
          </TextBlock>
          <StackPanel Grid.Column=""1"" VerticalAlignment=""Center"" Margin=""12,0,0,0"">
            <TextBlock Text=""{Binding Name}"" FontWeight=""SemiBold"" Style=""{StaticResource EntryText}"" />
            <TextBlock Text=""{Binding Location}"" Style=""{StaticResource EntryMuted}"" FontSize=""11"" />
            <ContentControl Content=""{Binding}"" ContentTemplate=""{StaticResource BadgesTemplate}"" Focusable=""False"" HorizontalAlignment=""Left"" Margin=""0,4,0,0"" />
          </StackPanel>
        </Grid>
      </Button>
    </DataTemplate>
    <!-- Side bar rows share one grid: 3 px marker, 16 px icon and the text, each 32 px high. -->
    <DataTemplate x:Key=""FavoriteNavTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" ToolTip=""{Binding Location}"">
        <Button.Style>
          <Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}"">
            <Style.Triggers><DataTrigger Binding=""{Binding IsNewer}"" Value=""True""><Setter Property=""IsEnabled"" Value=""False"" /></DataTrigger></Style.Triggers>
          </Style>
        </Button.Style>
        <DockPanel>
          <Border DockPanel.Dock=""Left"" Style=""{StaticResource Marker}"" Background=""{Binding ColorBrush}"" />
          <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" />
          <TextBlock Text=""{Binding Name}"" Style=""{StaticResource EntryText}"" VerticalAlignment=""Center"" />
        </DockPanel>
      </Button>
    </DataTemplate>
    <DataTemplate x:Key=""RecentFolderTemplate"">
      <Button x:Name=""OpenItem"" Tag=""{Binding}"" Style=""{StaticResource SideRow}"">
        <Button.ToolTip>
          <StackPanel><TextBlock Text=""{Binding Location}"" /><TextBlock Text=""{Binding HeatTooltip}"" /></StackPanel>
        </Button.ToolTip>
        <DockPanel>
          <Border DockPanel.Dock=""Left"" Style=""{StaticResource Marker}"" Background=""{Binding HeatBrush}"" />
          <TextBlock DockPanel.Dock=""Left"" Style=""{StaticResource KindIcon}"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" />
          <TextBlock TextTrimming=""CharacterEllipsis"" VerticalAlignment=""Center"">
            <Run Text=""{Binding Name, Mode=OneWay}"" /><Run Text=""  "" /><Run Text=""{Binding ParentName, Mode=OneWay}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" />
          </TextBlock>
        </DockPanel>
      </Button>
    </DataTemplate>
   </ResourceDictionary>
  </Grid.Resources>
  <Grid.ColumnDefinitions><ColumnDefinition Width=""272"" /><ColumnDefinition Width=""*"" /></Grid.ColumnDefinitions>

  <Border Background=""{StaticResource Side}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""0,0,1,0"">
    <DockPanel Margin=""8,8,8,8"">
      <StackPanel DockPanel.Dock=""Top"">
        <Button x:Name=""ToggleCreate"" Style=""{StaticResource SideRow}"" Height=""24"" ToolTip=""[[StartPage_CreateSectionTooltip]]"">
          <StackPanel Orientation=""Horizontal"" IsHitTestVisible=""False"" Margin=""12,0,0,0"">
            <TextBlock Text=""[[StartPage_CreateSection]]"" Style=""{StaticResource SideHeader}"" Height=""Auto"" Padding=""0"" />
            <TextBlock Style=""{StaticResource Chevron}"" Tag=""{Binding ShowCreate}"" />
          </StackPanel>
        </Button>
        <StackPanel Margin=""0,8,0,0"" Visibility=""{Binding ShowCreate, Converter={StaticResource Visible}}"">
          <Button x:Name=""NewProject"" Style=""{StaticResource CreateTile}"" Tag=""&#xE8A5;"" BorderBrush=""{StaticResource ProjectBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE710;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_NewProject]]"" /></DockPanel>
          </Button>
          <Button x:Name=""OpenProject"" Style=""{StaticResource CreateTile}"" Tag=""&#xE8A5;"" BorderBrush=""{StaticResource ProjectBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE838;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_OpenProject]]"" /></DockPanel>
          </Button>
          <Button x:Name=""NewFamily"" Style=""{StaticResource CreateTile}"" Tag=""&#xE7B8;"" BorderBrush=""{StaticResource FamilyBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE710;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_NewFamily]]"" /></DockPanel>
          </Button>
          <Button x:Name=""OpenFamily"" Style=""{StaticResource CreateTile}"" Tag=""&#xE7B8;"" BorderBrush=""{StaticResource FamilyBrush}"">
            <DockPanel><TextBlock DockPanel.Dock=""Right"" Style=""{StaticResource Glyph}"" Text=""&#xE838;"" FontSize=""12"" FontWeight=""Normal"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_OpenFamily]]"" /></DockPanel>
          </Button>
        </StackPanel>
        <Border Style=""{StaticResource SideLine}"" />
        <Button x:Name=""NavStart"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsStartSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE80F;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" /><TextBlock Text=""[[StartPage_Overview]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Button x:Name=""NavCloud"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsCloudSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE753;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource CloudBrush}"" /><TextBlock Text=""[[StartPage_Cloud]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Button x:Name=""NavFolders"">
          <Button.Style><Style TargetType=""Button"" BasedOn=""{StaticResource SideRow}""><Style.Triggers><DataTrigger Binding=""{Binding IsFolderSection}"" Value=""True""><Setter Property=""Background"" Value=""{StaticResource Selected}"" /></DataTrigger></Style.Triggers></Style></Button.Style>
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xF12B;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource FolderBrush}"" /><TextBlock Text=""[[StartPage_Folders]]"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
        <Border Style=""{StaticResource SideLine}"" />
      </StackPanel>
      <StackPanel DockPanel.Dock=""Bottom"">
        <Border Style=""{StaticResource SideLine}"" />
        <TextBlock Text=""{Binding CloudStatus}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,4"" />
        <TextBlock Text=""{Binding IndexStatus}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,8"" />
        <Button x:Name=""RevitHome"" Style=""{StaticResource SideRow}"">
          <DockPanel IsHitTestVisible=""False""><Border Style=""{StaticResource Marker}"" /><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE8AB;"" Width=""16"" FontSize=""14"" TextAlignment=""Center"" Margin=""0,0,12,0"" Foreground=""{StaticResource InkMuted}"" /><TextBlock Text=""[[StartPage_RevitHome]]"" Foreground=""{StaticResource InkMuted}"" VerticalAlignment=""Center"" /></DockPanel>
        </Button>
      </StackPanel>
      <ScrollViewer VerticalScrollBarVisibility=""Auto"">
        <StackPanel>
          <TextBlock Text=""[[StartPage_Favorites]]"" Style=""{StaticResource SideHeader}"" />
          <TextBlock Text=""[[StartPage_NoFavoritesShort]]"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" TextWrapping=""Wrap"" Margin=""20,0,8,8"" Visibility=""{Binding HasNoFavorites, Converter={StaticResource Visible}}"" />
          <ItemsControl x:Name=""FavoriteNav"" ItemsSource=""{Binding Favorites}"" ItemTemplate=""{StaticResource FavoriteNavTemplate}"" AllowDrop=""True"" Background=""Transparent"" />
          <Button x:Name=""ToggleRecentFolders"" Style=""{StaticResource SideRow}"" Margin=""0,8,0,0"" Visibility=""{Binding HasRecentFolders, Converter={StaticResource Visible}}"" ToolTip=""[[StartPage_RecentFoldersTooltip]]"">
            <StackPanel Orientation=""Horizontal"" IsHitTestVisible=""False"" Margin=""12,0,0,0"">
              <TextBlock Text=""[[StartPage_RecentFolders]]"" Style=""{StaticResource SideHeader}"" Height=""Auto"" Padding=""0"" />
              <TextBlock Style=""{StaticResource Chevron}"" Tag=""{Binding ShowRecentFolders}"" />
            </StackPanel>
          </Button>
          <ItemsControl ItemsSource=""{Binding RecentFolders}"" ItemTemplate=""{StaticResource RecentFolderTemplate}"" Visibility=""{Binding ShowRecentFolders, Converter={StaticResource Visible}}"" />
        </StackPanel>
      </ScrollViewer>
    </DockPanel>
  </Border>

  <Grid Grid.Column=""1"" Margin=""24,16,24,0"">
    <Grid.RowDefinitions><RowDefinition Height=""Auto"" /><RowDefinition Height=""Auto"" /><RowDefinition Height=""*"" /><RowDefinition Height=""Auto"" /></Grid.RowDefinitions>
    <Grid>
      <Grid.ColumnDefinitions><ColumnDefinition Width=""Auto"" /><ColumnDefinition Width=""*"" /><ColumnDefinition Width=""340"" /></Grid.ColumnDefinitions>
      <StackPanel Orientation=""Horizontal"">
        <Button x:Name=""Back"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoBack}"" ToolTip=""[[StartPage_Back]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72B;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Forward"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoForward}"" ToolTip=""[[StartPage_Forward]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72A;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Up"" Style=""{StaticResource ToolButton}"" IsEnabled=""{Binding CanGoUp}"" ToolTip=""[[StartPage_Up]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE74A;"" IsHitTestVisible=""False"" /></Button>
        <Button x:Name=""Refresh"" Style=""{StaticResource ToolButton}"" ToolTip=""[[StartPage_RefreshTooltip]]""><TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE72C;"" IsHitTestVisible=""False"" /></Button>
      </StackPanel>
      <Border Grid.Column=""1"" Margin=""4,0,8,0"" Height=""32"" Background=""{StaticResource Card}"" BorderBrush=""{StaticResource Line}"" BorderThickness=""1"" CornerRadius=""2"" Padding=""4,0"" ClipToBounds=""True"">
        <ItemsControl ItemsSource=""{Binding Crumbs}"" VerticalAlignment=""Center"" Focusable=""False"">
          <ItemsControl.ItemsPanel><ItemsPanelTemplate><StackPanel Orientation=""Horizontal"" /></ItemsPanelTemplate></ItemsControl.ItemsPanel>
          <ItemsControl.ItemTemplate>
            <DataTemplate>
              <StackPanel Orientation=""Horizontal"">
                <Button x:Name=""Crumb"" Tag=""{Binding}"" Style=""{StaticResource CrumbButton}""><TextBlock Text=""{Binding Name}"" IsHitTestVisible=""False"" /></Button>
                <Button x:Name=""CrumbMenu"" Tag=""{Binding}"" Style=""{StaticResource CrumbButton}"" Padding=""4,0"" ToolTip=""[[StartPage_SubfoldersTooltip]]"" Visibility=""{Binding HasChildren, Converter={StaticResource Visible}}"">
                  <TextBlock Style=""{StaticResource Glyph}"" Text=""&#xE76C;"" FontSize=""9"" Foreground=""{StaticResource InkMuted}"" IsHitTestVisible=""False"" />
                </Button>
              </StackPanel>
            </DataTemplate>
          </ItemsControl.ItemTemplate>
        </ItemsControl>
      </Border>
      <Grid Grid.Column=""2"">
        <TextBox Style=""{DynamicResource TextBoxWithIcon}"" Tag=""&#xE721;"" Height=""32"" FontSize=""13"" Text=""{Binding Query, UpdateSourceTrigger=PropertyChanged}"" ToolTip=""[[StartPage_SearchTooltip]]"" />
        <TextBlock Text=""{Binding SearchHint}"" IsHitTestVisible=""False"" Margin=""11,0,30,0"" VerticalAlignment=""Center"" Foreground=""{StaticResource InkFaint}"" TextTrimming=""CharacterEllipsis"">
          <TextBlock.Style>
            <Style TargetType=""TextBlock"">
              <Setter Property=""Visibility"" Value=""Collapsed"" />
              <Style.Triggers><DataTrigger Binding=""{Binding Query}"" Value=""""><Setter Property=""Visibility"" Value=""Visible"" /></DataTrigger></Style.Triggers>
            </Style>
          </TextBlock.Style>
        </TextBlock>
      </Grid>
    </Grid>
    <DockPanel Grid.Row=""1"" Margin=""0,16,0,8"" Visibility=""{Binding ShowFilters, Converter={StaticResource Visible}}"">
      <Button x:Name=""AddFolder"" DockPanel.Dock=""Right"" Style=""{DynamicResource SecondaryButtonStyle}"" Content=""[[StartPage_AddFolder]]"" Visibility=""{Binding CanAddFolder, Converter={StaticResource Visible}}"" />
      <WrapPanel VerticalAlignment=""Center"">
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchEverywhere}"" Content=""[[StartPage_SearchEverywhere]]"" Margin=""0,0,16,0"" Visibility=""{Binding IsScoped, Converter={StaticResource Visible}}"" />
        <StackPanel Orientation=""Horizontal"" Visibility=""{Binding ShowSourceFilters, Converter={StaticResource Visible}}"">
          <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchCloud}"" Content=""[[StartPage_FilterCloud]]"" Margin=""0,0,16,0"" />
          <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding SearchFolders}"" Content=""[[StartPage_FilterFolders]]"" Margin=""0,0,16,0"" />
        </StackPanel>
        <Border Width=""1"" Height=""16"" Background=""{StaticResource Line}"" Margin=""0,0,16,0"" VerticalAlignment=""Center"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeProjects}"" Content=""[[StartPage_FilterProjects]]"" Margin=""0,0,16,0"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeFamilies}"" Content=""[[StartPage_FilterFamilies]]"" Margin=""0,0,16,0"" />
        <CheckBox Style=""{DynamicResource ToggleSwitch}"" IsChecked=""{Binding IncludeTemplates}"" Content=""[[StartPage_FilterTemplates]]"" />
      </WrapPanel>
    </DockPanel>

    <DockPanel Grid.Row=""2"" Margin=""0,24,0,0"" Visibility=""{Binding ShowStart, Converter={StaticResource Visible}}"">
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_Favorites]]"" Style=""{StaticResource SectionHeader}"" />
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_NoFavorites]]"" Style=""{StaticResource Muted}"" Margin=""0,0,0,16"" Visibility=""{Binding HasNoFavorites, Converter={StaticResource Visible}}"" />
      <ScrollViewer DockPanel.Dock=""Top"" MaxHeight=""408"" VerticalScrollBarVisibility=""Auto"" Margin=""0,0,0,16"">
        <StackPanel x:Name=""FavoriteCards"" AllowDrop=""True"" Background=""Transparent"">
          <ItemsControl ItemsSource=""{Binding FavoriteRows}"">
            <ItemsControl.ItemTemplate>
              <DataTemplate>
                <ItemsControl ItemsSource=""{Binding Items}"" ItemTemplate=""{StaticResource CardTemplate}"" Background=""Transparent"">
                  <ItemsControl.ItemsPanel><ItemsPanelTemplate><WrapPanel /></ItemsPanelTemplate></ItemsControl.ItemsPanel>
                </ItemsControl>
              </DataTemplate>
            </ItemsControl.ItemTemplate>
          </ItemsControl>
          <Grid x:Name=""NewFavoriteRow"" Width=""288"" Height=""48"" HorizontalAlignment=""Left"" Margin=""0,0,0,8"" Background=""Transparent"" Visibility=""{Binding IsDraggingFavorite, Converter={StaticResource Visible}}"">
            <Rectangle Stroke=""{StaticResource InkFaint}"" StrokeDashArray=""4 3"" RadiusX=""2"" RadiusY=""2"" />
            <TextBlock Text=""[[StartPage_NewFavoriteRow]]"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"" />
          </Grid>
        </StackPanel>
      </ScrollViewer>
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_Recent]]"" Style=""{StaticResource SectionHeader}"" />
      <TextBlock DockPanel.Dock=""Top"" Text=""[[StartPage_NoRecent]]"" Style=""{StaticResource Muted}"" Visibility=""{Binding HasNoRecent, Converter={StaticResource Visible}}"" />
      <ListView x:Name=""RecentList"" Style=""{StaticResource EntryList}"" Tag=""Location"" ItemsSource=""{Binding Recent}""><ListView.View>{{MixedColumns}}</ListView.View></ListView>
    </DockPanel>

    <Grid Grid.Row=""2"" Visibility=""{Binding ShowList, Converter={StaticResource Visible}}"">
      <ListView x:Name=""ItemList"" ItemsSource=""{Binding Items}"">
        <ListView.Style>
          <Style TargetType=""ListView"" BasedOn=""{StaticResource EntryList}"">
            <Setter Property=""View""><Setter.Value>{{MixedColumns}}</Setter.Value></Setter>
            <Style.Triggers>
              <DataTrigger Binding=""{Binding IsSearching}"" Value=""True""><Setter Property=""Tag"" Value=""Location"" /></DataTrigger>
              <DataTrigger Binding=""{Binding ColumnSet}"" Value=""Files""><Setter Property=""View""><Setter.Value>{{FileColumns}}</Setter.Value></Setter></DataTrigger>
              <DataTrigger Binding=""{Binding ColumnSet}"" Value=""Cloud""><Setter Property=""View""><Setter.Value>{{CloudColumns}}</Setter.Value></Setter></DataTrigger>
            </Style.Triggers>
          </Style>
        </ListView.Style>
      </ListView>
      <TextBlock Text=""{Binding EmptyText}"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Top"" Margin=""0,64,0,0"" Visibility=""{Binding HasNoItems, Converter={StaticResource Visible}}"" />
      <TextBlock Text=""[[StartPage_Loading]]"" Style=""{StaticResource Muted}"" HorizontalAlignment=""Center"" VerticalAlignment=""Top"" Margin=""0,64,0,0"" Visibility=""{Binding IsLoading, Converter={StaticResource Visible}}"" />
    </Grid>
    <TextBlock Grid.Row=""3"" Text=""{Binding ItemCountText}"" Style=""{StaticResource Muted}"" Foreground=""{StaticResource InkFaint}"" FontSize=""11"" Margin=""6,8,0,8"" />
  </Grid>
</Grid>";
}
