/*
 * Shows a WPF status and control window for the version history collector on its own STA thread,
 * and formats durations for it. The host starts that thread, waits until the window is shown or
 * has failed, and then hands each status object over through the window's dispatcher, so callers
 * on other threads never touch the controls. The nested window builds its whole layout in code,
 * checks the date, instance and folder inputs before passing them to the start callback, and
 * pushes instance count changes as they are typed. Each status update replaces the window's copy,
 * and Render redraws every label, badge and worker row from it, also once a second while a run is
 * active. The exit button's enabled state doubles as the record that an exit was requested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using telretia.Core;
using telretia.Core.Helper;
using telretia.UI.UserControls;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Owns the window thread and its dispatcher, and gives callers on any thread a way to show,
    /// update and shut down the window.
    /// </summary>
    internal sealed class DocumentEditHistoryCollectorWindowHost
    {
        /// <summary>
        /// Dispatcher of the window thread. It is assigned on that thread before the window is
        /// built, and stays null when the thread fails before that point, which turns Update and
        /// Close into no-ops.
        /// </summary>
        private System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Live window, touched only on the dispatcher thread. The Closed handler sets it back to
        /// null, so updates that are still queued after closing do nothing.
        /// </summary>
        private CollectorWindow _window;

        /// <summary>
        /// Blocks the calling thread until the window has been shown or its creation has failed,
        /// then returns the host in either case. The start, setInstances and exit callbacks are
        /// passed on to the window. The closed callback runs on the window thread once the window
        /// has closed.
        /// </summary>
        internal static DocumentEditHistoryCollectorWindowHost Show(DocumentEditHistoryCollectorSettings settings,
            Action<DocumentEditHistoryCollectionMode, DocumentEditHistoryCollectorSettings> start,
            Action<int> setInstances, Action exit, Action closed)
        {
            // Created before the thread starts so the thread's delegate can fill in its dispatcher
            // and window fields.
            DocumentEditHistoryCollectorWindowHost host = new DocumentEditHistoryCollectorWindowHost();
            // The event is signalled once the window is visible or the thread has failed. Disposal
            // after Wait is fine because the thread has already called Set by then.
            using (ManualResetEventSlim shown = new ManualResetEventSlim())
            {
                // All window work happens on this thread; its Dispatcher.Run loop is what keeps
                // the window responsive.
                Thread thread = new Thread(delegate ()
                {
                    try
                    {
                        // CurrentDispatcher creates the dispatcher for this new thread, and Update
                        // and Close later queue their work onto it.
                        host._dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                        // Constructed here, on the thread that will own it, because WPF objects
                        // can only be used from the thread that created them.
                        host._window = new CollectorWindow(settings, start, setInstances, exit);
                        // Runs on the window thread whenever the window closes, whether by user
                        // action or otherwise.
                        host._window.Closed += delegate
                        {
                            // Cleared first so Update calls already queued behind this handler
                            // find no window.
                            host._window = null;
                            closed();
                            // Background priority puts the shutdown behind work of higher priority
                            // that is already queued, and ending the loop lets Dispatcher.Run
                            // return and the thread finish.
                            host._dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                        };
                        // Show must come before Set so that the caller only continues once the
                        // window exists.
                        host._window.Show();
                        shown.Set();
                        // Runs the message loop until a shutdown is requested, either by the
                        // Closed handler or by Close.
                        System.Windows.Threading.Dispatcher.Run();
                    }
                    catch (Exception e)
                    {
                        // A failure here, whether in building or showing the window, is logged and
                        // does not reach the caller. The caller still gets a host, whose methods
                        // do nothing if the dispatcher was never assigned.
                        Logger.Write("Cloud version collection window failed.", LogLevel.Error);
                        Logger.Write(e, LogLevel.Error);
                        // Without this Set the caller would wait forever on the event.
                        shown.Set();
                    }
                });
                // A background thread does not keep the process alive when the other threads end.
                thread.IsBackground = true;
                thread.Name = "Telretia cloud version collection";
                // WPF windows need a single-threaded apartment, and this must be set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // This is where the caller waits for the event set on the window thread.
                shown.Wait();
                return host;
            }
        }

        /// <summary>
        /// Can be called from any thread. The status is queued to the window thread and applied
        /// there in order, and the call returns without waiting.
        /// </summary>
        internal void Update(DocumentEditHistoryCollectorStatus status)
        {
            // The null check covers a window thread that failed before its dispatcher was
            // assigned.
            _dispatcher?.BeginInvoke((Action)delegate
            {
                // The window may have closed between queuing and running, so it is checked again
                // here.
                _window?.Update(status);
            });
        }

        /// <summary>
        /// Send is the highest dispatcher priority, so the shutdown runs ahead of any status
        /// updates that are still queued.
        /// </summary>
        internal void Close()
        {
            _dispatcher?.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Returns "-" for a missing duration, otherwise the result of the overload below.
        /// </summary>
        internal static string Format(TimeSpan? duration)
        {
            return duration == null ? "-" : Format(duration.Value);
        }

        /// <summary>
        /// Durations under an hour show as minutes and seconds, for example 75 seconds gives
        /// "1:15". Longer ones put whole hours in front, so 1 h 5 min 7 s gives TotalHours 1.085,
        /// cast to 1, followed by "05:07", which makes "1:05:07". The hours part is not limited to
        /// 24, so 26 hours gives "26:00:00".
        /// </summary>
        internal static string Format(TimeSpan duration)
        {
            return duration.TotalHours < 1
                ? duration.ToString(@"m\:ss")
                : string.Format("{0}:{1:mm\\:ss}", (int)duration.TotalHours, duration);
        }

        /// <summary>
        /// Builds every control in code and keeps references to the controls it later rewrites. The
        /// last status received is kept so that the one-second timer can redraw times between
        /// updates.
        /// </summary>
        private sealed class CollectorWindow : Window
        {
            /// <summary>
            /// Font size of the text inside every badge built by Badge.
            /// </summary>
            private const double SmallFontSize = 11;
            private const double TileFontSize = 18;
            /// <summary>
            /// Applied to the fewer and more buttons of the instance count.
            /// </summary>
            private const double StepGlyphSize = 12;
            /// <summary>
            /// These three keys are compared with the step keys reported by the status and by
            /// workers, and are also translated to get the display names of the steps.
            /// </summary>
            private const string StepDownload = "DocumentEditHistoryCollector_StepDownload";
            private const string StepCapture = "DocumentEditHistoryCollector_StepCapture";
            private const string StepStart = "DocumentEditHistoryCollector_StepStart";
            /// <summary>
            /// Shared by every badge and never changed.
            /// </summary>
            private static readonly CornerRadius BadgeRadius = new CornerRadius(9);
            private static readonly Thickness BadgePadding = new Thickness(8, 1, 8, 1);
            /// <summary>
            /// Container whose child is replaced with a new badge on each Render.
            /// </summary>
            private readonly Border _stateBadge;
            private readonly TextBlock _state;
            private readonly TextBlock _collected;
            private readonly TextBlock _failed;
            private readonly TextBlock _average;
            private readonly TextBlock _recent;
            private readonly TextBlock _running;
            private readonly TextBlock _remaining;
            /// <summary>
            /// Percentage text shown at the right of the heading above the progress bar.
            /// </summary>
            private readonly TextBlock _totalPercent;
            private readonly TextBlock _total;
            private readonly TextBlock _last;
            private readonly TextBlock _database;
            private readonly TextBlock _storage;
            private readonly TextBlock _inputError;
            /// <summary>
            /// Maximum is 1, so the value is the fraction of targets that were collected or
            /// skipped.
            /// </summary>
            private readonly ProgressBar _progress;
            /// <summary>
            /// Filled with one badge per step on each Render.
            /// </summary>
            private readonly WrapPanel _durations;
            /// <summary>
            /// The whole instances card, which is collapsed while there are no workers.
            /// </summary>
            private readonly Border _instances;
            private readonly StackPanel _instanceHeader;
            /// <summary>
            /// Three columns: the worker rows use columns 0 and 2, and column 1 is a fixed gap.
            /// </summary>
            private readonly Grid _instanceRows;
            /// <summary>
            /// Holds the oldest date as text in the current culture's short date format; an empty
            /// box means no oldest date.
            /// </summary>
            private readonly TextBox _oldest;
            /// <summary>
            /// Instance count text, which is parsed with digits only and must stay between 1 and
            /// 32.
            /// </summary>
            private readonly TextBox _instanceInput;
            private readonly TextBox _workFolder;
            private readonly Button _daily;
            private readonly Button _all;
            private readonly Button _watch;
            private readonly Button _exit;
            private readonly Button _pickDate;
            private readonly Button _pickFolder;
            private readonly Button _fewer;
            private readonly Button _more;
            /// <summary>
            /// Month picker that opens below the date input and closes when the user clicks outside
            /// it.
            /// </summary>
            private readonly System.Windows.Controls.Primitives.Popup _calendar;
            private readonly TextBlock _month;
            private readonly System.Windows.Controls.Primitives.UniformGrid _days;
            /// <summary>
            /// Receives the chosen mode and the checked settings when a start button is clicked.
            /// </summary>
            private readonly Action<DocumentEditHistoryCollectionMode, DocumentEditHistoryCollectorSettings> _start;
            /// <summary>
            /// Receives every valid instance count as it is typed or stepped, until the run has
            /// finished or an exit was requested.
            /// </summary>
            private readonly Action<int> _setInstances;
            /// <summary>
            /// Redraws the window every second so that elapsed and per-step times keep moving
            /// between status updates.
            /// </summary>
            private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(1) };
            /// <summary>
            /// First day of the month the calendar currently shows; the previous and next buttons
            /// move from it.
            /// </summary>
            private DateTime _calendarMonth;
            /// <summary>
            /// Starts as an empty status so that Render can run before the first update arrives.
            /// </summary>
            private DocumentEditHistoryCollectorStatus _status = new DocumentEditHistoryCollectorStatus();

            /// <summary>
            /// Builds the layout from top to bottom: state row, tiles, overall progress, step
            /// durations, instances, details, inputs, error text, and action buttons. The inputs
            /// start from the given settings, and the exit callback runs when the exit button is
            /// clicked.
            /// </summary>
            internal CollectorWindow(DocumentEditHistoryCollectorSettings settings,
                Action<DocumentEditHistoryCollectionMode, DocumentEditHistoryCollectorSettings> start,
                Action<int> setInstances, Action exit)
            {
                _start = start;
                _setInstances = setInstances;
                // Text is looked up with Translate on a key, both here and in the rest of the
                // window.
                Title = "DocumentEditHistoryCollector_Title".Translate();
                Width = 620;
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.CanMinimize;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Merged before any FindResource call below, because FindResource throws when a
                // key cannot be found. The pack URI is built from this assembly's own name.
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/" + typeof(CollectorWindow).Assembly.GetName().Name +
                                     ";component/UI/Styles/DefaultStyles.xaml", UriKind.Relative)
                });
                // A resource reference, unlike a plain assignment, follows the resource if it
                // changes later.
                SetResourceReference(StyleProperty, "DefaultWindowStyle");

                // Content goes into row 1 of the layout grid, under the title bar.
                StackPanel content = new StackPanel
                    { Margin = (Thickness)FindResource("Layout.Padding.Content") };
                // Docked at the left so that the state text fills the space that is left and wraps
                // next to it.
                _stateBadge = new Border { VerticalAlignment = VerticalAlignment.Top };
                _state = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = (Thickness)FindResource("Layout.Margin.RelatedLeft")
                };
                // A DockPanel gives its last child the remaining width, which is why _state is
                // added after the badge.
                DockPanel stateRow = new DockPanel();
                DockPanel.SetDock(_stateBadge, Dock.Left);
                stateRow.Children.Add(_stateBadge);
                stateRow.Children.Add(_state);
                content.Children.Add(stateRow);

                // Each AddTile call adds its own column, plus a gap column in front of every tile
                // except the first.
                Grid tiles = new Grid { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                // The failure count shows as a note under the collected count, in the error color.
                _collected = AddTile(tiles, "DocumentEditHistoryCollector_TileCollected", out _failed);
                _failed.SetResourceReference(TextBlock.ForegroundProperty, "Status.Error.Background");
                // The recent average shows as a note under the overall average.
                _average = AddTile(tiles, "DocumentEditHistoryCollector_TileAverage", out _recent);
                // The running and remaining tiles have no note, so the note output is discarded.
                _running = AddTile(tiles, "DocumentEditHistoryCollector_TileRunning", out _);
                _remaining = AddTile(tiles, "DocumentEditHistoryCollector_TileRemaining", out _);
                content.Children.Add(tiles);

                // The percentage is docked right and added first so that the heading fills the
                // rest of the row.
                DockPanel allHeading = new DockPanel
                    { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                _totalPercent = Muted(string.Empty);
                DockPanel.SetDock(_totalPercent, Dock.Right);
                allHeading.Children.Add(_totalPercent);
                allHeading.Children.Add(Heading("DocumentEditHistoryCollector_AllInstances"));
                content.Children.Add(allHeading);
                // With Maximum 1 the bar takes the progress fraction directly, for example 0.25
                // for a quarter of the targets.
                _progress = new ProgressBar
                    { Maximum = 1, Margin = (Thickness)FindResource("Layout.Margin.LabelTop") };
                _progress.SetResourceReference(StyleProperty, "ThinProgressBarStyle");
                content.Children.Add(_progress);
                // Line that shows collected, target, skipped, in progress and latest counts,
                // filled on each Render.
                _total = Muted(string.Empty);
                _total.Margin = (Thickness)FindResource("Layout.Margin.LabelTop");
                content.Children.Add(_total);

                // Label docked left, with the step badges wrapping in the space to its right.
                DockPanel durationSection = new DockPanel
                    { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                TextBlock durationsLabel = Heading("DocumentEditHistoryCollector_Durations");
                durationsLabel.VerticalAlignment = VerticalAlignment.Center;
                durationsLabel.Margin = (Thickness)FindResource("Layout.Margin.RelatedRight");
                DockPanel.SetDock(durationsLabel, Dock.Left);
                durationSection.Children.Add(durationsLabel);
                // Cleared and filled again on every Render.
                _durations = new WrapPanel();
                durationSection.Children.Add(_durations);
                content.Children.Add(durationSection);

                // Heading, instance count badge and pool badge, rebuilt on every Render.
                _instanceHeader = new StackPanel { Orientation = Orientation.Horizontal };
                // Row definitions are added on each Render to match the number of workers.
                _instanceRows = new Grid { Margin = (Thickness)FindResource("Layout.Margin.LabelTop") };
                _instanceRows.ColumnDefinitions.Add(new ColumnDefinition());
                // Gap column between the two columns of worker rows.
                _instanceRows.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = (GridLength)FindResource("Layout.Column.Gap.Section") });
                _instanceRows.ColumnDefinitions.Add(new ColumnDefinition());
                StackPanel instanceSection = new StackPanel();
                instanceSection.Children.Add(_instanceHeader);
                instanceSection.Children.Add(_instanceRows);
                // The card is hidden on Render while no workers exist.
                _instances = new Border
                    { Child = instanceSection, Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                _instances.SetResourceReference(StyleProperty, "CardSectionBorderStyle");
                content.Children.Add(_instances);

                // Column 0 holds the labels at their natural width, and column 1 holds the values,
                // which are trimmed with an ellipsis.
                Grid details = new Grid { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                details.ColumnDefinitions.Add(new ColumnDefinition());
                _last = AddDetail(details, "DocumentEditHistoryCollector_LastVersion");
                _database = AddDetail(details, "DocumentEditHistoryCollector_Database");
                _storage = AddDetail(details, "DocumentEditHistoryCollector_Storage");
                // The process id never changes, so it is set once here and not on Render.
                AddDetail(details, "DocumentEditHistoryCollector_ProcessId").Text =
                    System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
                content.Children.Add(details);

                // Columns: 0 date label, 1 date input, 2 gap, 3 instances label, 4 instance input
                // filling the remaining width. Row 1, added later, holds the work folder.
                Grid inputs = new Grid { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                foreach (GridLength width in new[]
                {
                    GridLength.Auto, GridLength.Auto,
                    (GridLength)FindResource("Layout.Column.Gap.Section"),
                    GridLength.Auto, new GridLength(1, GridUnitType.Star)
                })
                {
                    inputs.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                }
                // AddInput places the label in column 0 and the input with its buttons in column
                // 1, and creates row 0 the first time it is called.
                _oldest = AddInput(inputs, 0, "DocumentEditHistoryCollector_OldestDate",
                    "TextBoxForRightButton", 110,
                    "DocumentEditHistoryCollector_OldestDateHint".Translate(), out StackPanel dateItem);
                // A missing oldest date shows as an empty box, and Start reads an empty box back
                // as no date.
                _oldest.Text = settings.OldestDate?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;
                // The picker button sits inside the same panel as the date box, so the calendar
                // opens below both.
                _pickDate = AddRightButton(dateItem, string.Empty,
                    "DocumentEditHistoryCollector_PickDate", "RightButtonStyle");
                _pickDate.Click += delegate { OpenCalendar(); };
                // Label in column 3 and input in column 4. The tooltip carries the 1 to 32 limit.
                _instanceInput = AddInput(inputs, 3, "DocumentEditHistoryCollector_Instances",
                    "TextBoxForRightButton", 44,
                    "DocumentEditHistoryCollector_LimitHint".Translate(
                        "DocumentEditHistoryCollector_InstancesHint".Translate(),
                        DocumentEditHistoryCollectorSettings.MinInstances, DocumentEditHistoryCollectorSettings.MaxInstances),
                    out StackPanel instanceItem);
                _instanceInput.HorizontalContentAlignment = HorizontalAlignment.Center;
                // Written in the current culture; the parsers in ReadInstances and StepInstances
                // read it back with the same culture.
                _instanceInput.Text = settings.Instances.ToString(CultureInfo.CurrentCulture);
                // Every edit is validated and sent straight away, so the count can change during a
                // run.
                _instanceInput.TextChanged += delegate { ApplyInstances(); };
                // The fewer and more buttons follow the text box in its horizontal panel.
                _fewer = AddRightButton(instanceItem, string.Empty,
                    "DocumentEditHistoryCollector_Fewer", "InnerButtonStyle");
                _fewer.FontSize = StepGlyphSize;
                // The value is stepped by one and clamped to 1 to 32 in StepInstances.
                _fewer.Click += delegate { StepInstances(-1); };
                _more = AddRightButton(instanceItem, string.Empty,
                    "DocumentEditHistoryCollector_More", "RightButtonStyle");
                _more.FontSize = StepGlyphSize;
                _more.Click += delegate { StepInstances(1); };
                // Row 1 for the work folder; row 0 was created by the first AddInput call.
                inputs.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The top margin is reused for the folder label so the label lines up with the
                // box.
                DockPanel folderItem = new DockPanel
                    { Margin = (Thickness)FindResource("Layout.Margin.RelatedTop") };
                // The button is docked right and the text box, added after it, fills the rest of
                // the row.
                _pickFolder = AddRightButton(folderItem, "\uE8B7",
                    "DocumentEditHistoryCollector_PickWorkFolder", "RightButtonStyle");
                _pickFolder.Click += delegate { PickWorkFolder(); };
                DockPanel.SetDock(_pickFolder, Dock.Right);
                _workFolder = new TextBox
                {
                    Text = settings.WorkFolder ?? string.Empty,
                    ToolTip = "DocumentEditHistoryCollector_WorkFolderHint".Translate()
                };
                _workFolder.SetResourceReference(StyleProperty, "TextBoxForRightButton");
                folderItem.Children.Add(_workFolder);
                // Starts in column 1 and spans to column 4, so the folder box takes the whole
                // width after the label column.
                Grid.SetRow(folderItem, 1);
                Grid.SetColumn(folderItem, 1);
                Grid.SetColumnSpan(folderItem, 4);
                inputs.Children.Add(folderItem);
                // The label is passed the folder item's top margin so it sits level with the box
                // in row 1.
                AddLabel(inputs, 1, 0, "DocumentEditHistoryCollector_WorkFolder", _workFolder,
                    folderItem.Margin.Top);
                content.Children.Add(inputs);
                // Collapsed until ShowInputError receives a message.
                _inputError = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Visibility = Visibility.Collapsed,
                    Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                };
                _inputError.SetResourceReference(TextBlock.ForegroundProperty, "Status.Error.Background");
                content.Children.Add(_inputError);
                // Placed under the date input and its button. StaysOpen false closes it on a click
                // outside, and transparency allows the card border around the content.
                _calendar = new System.Windows.Controls.Primitives.Popup
                {
                    PlacementTarget = dateItem,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    StaysOpen = false,
                    AllowsTransparency = true
                };
                // Month title in the calendar, set by ShowMonth.
                _month = new TextBlock
                {
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Six rows of seven give 42 day cells, enough for any month when weeks start on
                // Monday.
                _days = new System.Windows.Controls.Primitives.UniformGrid
                {
                    Columns = 7,
                    Rows = 6,
                    Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                };
                // CreateCalendar uses _month and _days, so both have to exist before this call.
                _calendar.Child = CreateCalendar();

                // Right-aligned group of the three start buttons.
                StackPanel actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // Each start button checks the inputs and, when they pass, calls the start
                // callback with its own mode.
                _daily = AddStartButton(actions, "DocumentEditHistoryCollector_StartDaily",
                    "PrimaryButtonStyle", DocumentEditHistoryCollectionMode.Daily);
                _all = AddStartButton(actions, "DocumentEditHistoryCollector_StartAll",
                    "SecondaryButtonStyle", DocumentEditHistoryCollectionMode.All);
                _watch = AddStartButton(actions, "DocumentEditHistoryCollector_StartWatch",
                    "SecondaryButtonStyle", DocumentEditHistoryCollectionMode.Watch);
                // IsDefault makes Enter trigger the daily run.
                _daily.IsDefault = true;
                // Right margin for the first two buttons only, to space them from the one that
                // follows.
                _all.Margin = _daily.Margin = (Thickness)FindResource("Layout.Margin.RelatedRight");
                // Docked to the left of the bottom row, opposite the start buttons.
                _exit = new Button
                {
                    Content = "DocumentEditHistoryCollector_Exit".Translate(),
                    ToolTip = "DocumentEditHistoryCollector_ExitHint".Translate()
                };
                _exit.SetResourceReference(StyleProperty, "SecondaryButtonStyle");
                // Once clicked, the button stays disabled, and Update, ApplyInstances and Render
                // read that disabled state as an exit in progress.
                _exit.Click += delegate
                {
                    // Must come before Render and the enable calls, since they all check
                    // _exit.IsEnabled.
                    _exit.IsEnabled = false;
                    _exit.Content = "DocumentEditHistoryCollector_Exiting".Translate();
                    // All inputs, including the instance count, are locked for the rest of the
                    // window's life because Update always ANDs with _exit.IsEnabled.
                    SetInputEnabled(false);
                    SetInstancesEnabled(false);
                    // Redraws at once so the badge switches to the ending state before the exit
                    // callback runs.
                    Render();
                    // The exit callback is only called after the window already shows the exiting
                    // state.
                    exit();
                };
                // Exit at the left, start buttons filling the rest of the bottom row.
                DockPanel bottom = new DockPanel
                    { Margin = (Thickness)FindResource("Layout.Margin.SectionTop") };
                DockPanel.SetDock(_exit, Dock.Left);
                bottom.Children.Add(_exit);
                bottom.Children.Add(actions);
                content.Children.Add(bottom);

                // Row 0 sizes to the title bar and row 1 takes the remaining height for the
                // content.
                Grid layout = new Grid();
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                layout.RowDefinitions.Add(new RowDefinition());
                // The maximize button is hidden, matching the window's ResizeMode.CanMinimize.
                layout.Children.Add(new TitleBar { ShowMaximizeButton = false });
                Grid.SetRow(content, 1);
                layout.Children.Add(content);
                // The root border carries the window border style around the title bar and the
                // content.
                Border root = new Border();
                root.SetResourceReference(StyleProperty, "WindowBorder");
                root.Child = layout;
                Content = root;
                // The timer runs on this window's dispatcher, so Render runs on the window thread.
                _timer.Tick += delegate { Render(); };
                // Stopping the timer on close keeps ticks from reaching a window that has closed.
                Closed += delegate { _timer.Stop(); };
                // First render from the empty status, which gives the ready state with "-"
                // placeholders.
                Render();
            }

            /// <summary>
            /// Runs on the window thread through the host. It stores the status, sets which
            /// controls are enabled, runs the timer only while a run is active, and redraws.
            /// </summary>
            internal void Update(DocumentEditHistoryCollectorStatus status)
            {
                _status = status;
                // Start inputs are enabled only before a run starts, while nothing is loading and
                // no exit was requested. A status that reports not started again therefore
                // re-enables them after Start has disabled them.
                SetInputEnabled(!status.Started && !status.Loading && _exit.IsEnabled);
                // The instance count stays editable during a run and is locked only once the run
                // has finished or an exit was requested.
                SetInstancesEnabled(!status.Finished && _exit.IsEnabled);
                // The timer ticks only between start and finish; otherwise times are not moving,
                // except for an exit in progress, which Render shows anyway.
                if (status.Started && !status.Finished)
                {
                    _timer.Start();
                }
                else
                {
                    _timer.Stop();
                }
                // Render reads _status, which must already hold the new value.
                Render();
            }

            /// <summary>
            /// Sets the start buttons, date and folder controls together; the instance controls are
            /// handled by SetInstancesEnabled.
            /// </summary>
            private void SetInputEnabled(bool enabled)
            {
                _daily.IsEnabled = _all.IsEnabled = _watch.IsEnabled = _oldest.IsEnabled =
                    _pickDate.IsEnabled = _workFolder.IsEnabled = _pickFolder.IsEnabled = enabled;
            }

            /// <summary>
            /// Kept separate because instance count changes are allowed during a run.
            /// </summary>
            private void SetInstancesEnabled(bool enabled)
            {
                _fewer.IsEnabled = _more.IsEnabled = _instanceInput.IsEnabled = enabled;
            }

            /// <summary>
            /// Creates a start button with the given style, adds it to the panel, and wires its
            /// click to Start with the given mode.
            /// </summary>
            private Button AddStartButton(StackPanel panel, string textKey, string style,
                DocumentEditHistoryCollectionMode mode)
            {
                Button button = new Button { Content = textKey.Translate() };
                button.SetResourceReference(StyleProperty, style);
                // The mode is captured from the parameter, so each button keeps its own mode.
                button.Click += delegate { Start(mode); };
                panel.Children.Add(button);
                return button;
            }

            /// <summary>
            /// Checks the date, then the instance count, then the folder, stopping at the first
            /// error. On success it disables the start inputs and passes the settings to the start
            /// callback.
            /// </summary>
            private void Start(DocumentEditHistoryCollectionMode mode)
            {
                DateTime oldest = default(DateTime);
                // A blank box means no oldest date, which is valid.
                bool hasOldest = !string.IsNullOrWhiteSpace(_oldest.Text);
                // Parsed with the current culture, the same one used to write the box. Text that
                // cannot be parsed becomes the invalid date message.
                string error = hasOldest && !DateTime.TryParse(_oldest.Text, CultureInfo.CurrentCulture,
                    DateTimeStyles.None, out oldest)
                    ? "DocumentEditHistoryCollector_InvalidOldestDate".Translate()
                    : null;
                // Each later check runs only while no earlier error exists, so only one message
                // shows at a time.
                int instances = 0;
                if (error == null)
                {
                    // Same check as for typed counts: digits only, between 1 and 32.
                    error = ReadInstances(out instances);
                }
                string folder = null;
                if (error == null)
                {
                    // A blank folder passes with a null folder; anything else must resolve to a
                    // folder that exists.
                    error = ReadWorkFolder(out folder);
                }
                // A null error hides the message and clears any earlier text.
                ShowInputError(error);
                if (error != null)
                {
                    return;
                }
                // Disabled before the callback so a second click cannot start again; Update
                // re-enables the inputs if the status goes back to not started.
                SetInputEnabled(false);
                // The time of day is dropped from the oldest date, so "5/3 14:00" would pass only
                // the date.
                _start(mode, new DocumentEditHistoryCollectorSettings
                {
                    OldestDate = hasOldest ? oldest.Date : (DateTime?)null,
                    Instances = instances,
                    WorkFolder = folder
                });
            }

            /// <summary>
            /// Returns null with a null folder for blank text, null with the full path for a folder
            /// that exists, and otherwise a translated error with a null folder.
            /// </summary>
            private string ReadWorkFolder(out string folder)
            {
                folder = null;
                // Surrounding spaces are trimmed before the blank check and before the path is
                // resolved.
                string text = _workFolder.Text.Trim();
                if (text.Length == 0)
                {
                    return null;
                }
                try
                {
                    // Relative text is resolved against the process's current directory.
                    folder = System.IO.Path.GetFullPath(text);
                }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException ||
                                          e is System.IO.PathTooLongException)
                {
                }
                // Covers both text that GetFullPath rejected, where folder stayed null, and a
                // well-formed path that does not exist.
                return folder == null || !System.IO.Directory.Exists(folder)
                    ? "DocumentEditHistoryCollector_InvalidWorkFolder".Translate()
                    : null;
            }

            /// <summary>
            /// Opens the folder picker starting from the current text and writes back only a folder
            /// that was chosen.
            /// </summary>
            private void PickWorkFolder()
            {
                string folder = FileDialogHelper.SelectFolder("DocumentEditHistory.CollectorWorkFolder",
                    "DocumentEditHistoryCollector_PickWorkFolder", _workFolder.Text.Trim(), this);
                // A null result leaves the current text unchanged.
                if (folder != null)
                {
                    _workFolder.Text = folder;
                }
            }

            /// <summary>
            /// Adds the step to the parsed count and clamps the result to 1 to 32. Text that cannot
            /// be parsed becomes 1, and "32" plus one stays 32.
            /// </summary>
            private void StepInstances(int step)
            {
                // NumberStyles.None accepts digits only, so a sign, spaces or a number too large
                // for int all take the fallback of 1.
                int value = int.TryParse(_instanceInput.Text, NumberStyles.None, CultureInfo.CurrentCulture,
                    out int current)
                    ? current + step
                    : 1;
                // Writing the text raises TextChanged, which calls ApplyInstances, but only when
                // the text actually changes.
                _instanceInput.Text = Math.Max(DocumentEditHistoryCollectorSettings.MinInstances,
                        Math.Min(DocumentEditHistoryCollectorSettings.MaxInstances, value))
                    .ToString(CultureInfo.CurrentCulture);
                // This call also covers the case where the clamped text equals the old text and
                // TextChanged does not fire.
                ApplyInstances();
            }

            /// <summary>
            /// Validates the typed count and sends it to the instance callback. While the count is
            /// invalid the error shows and nothing is sent.
            /// </summary>
            private void ApplyInstances()
            {
                // After the run has finished or an exit was requested, typed changes are ignored;
                // the same conditions disable the controls in Update.
                if (_status.Finished || !_exit.IsEnabled)
                {
                    return;
                }
                int instances;
                // ReadInstances also gives the message that ShowInputError shows or clears.
                string error = ReadInstances(out instances);
                ShowInputError(error);
                if (error == null)
                {
                    // Called on every valid keystroke, so typing "12" first sends 1 and then 12.
                    _setInstances(instances);
                }
            }

            /// <summary>
            /// Returns null when the text is digits only and between 1 and 32 inclusive, otherwise
            /// a translated message naming the field and both limits.
            /// </summary>
            private string ReadInstances(out int instances)
            {
                // A failed parse leaves instances at 0, which is below 1, so the range check also
                // fails.
                if (int.TryParse(_instanceInput.Text, NumberStyles.None, CultureInfo.CurrentCulture,
                        out instances) &&
                    instances >= DocumentEditHistoryCollectorSettings.MinInstances &&
                    instances <= DocumentEditHistoryCollectorSettings.MaxInstances)
                {
                    return null;
                }
                // The same limits appear in the tooltip, in StepInstances and in the error
                // message.
                return "DocumentEditHistoryCollector_InvalidLimit".Translate(
                    "DocumentEditHistoryCollector_Instances".Translate(),
                    DocumentEditHistoryCollectorSettings.MinInstances, DocumentEditHistoryCollectorSettings.MaxInstances);
            }

            /// <summary>
            /// A null text hides the error line; any other text shows it.
            /// </summary>
            private void ShowInputError(string text)
            {
                _inputError.Text = text ?? string.Empty;
                // Collapsed takes no space, so the layout closes up when there is no error.
                _inputError.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            }

            /// <summary>
            /// Creates a fixed-width input with a tooltip, labels it in the given column, and wraps
            /// it in a left-aligned horizontal panel in the next column. The panel is returned so
            /// that buttons can be added after the input.
            /// </summary>
            private TextBox AddInput(Grid grid, int column, string labelKey, string style, double width,
                string hint, out StackPanel item)
            {
                // Only row 0 is created here; the caller adds any later rows.
                if (grid.RowDefinitions.Count == 0)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                TextBox input = new TextBox { Width = width, ToolTip = hint };
                input.SetResourceReference(StyleProperty, style);
                // The label goes in the given column of row 0 and targets the input.
                AddLabel(grid, 0, column, labelKey, input);
                // Left alignment keeps the input and its buttons at their natural width instead of
                // stretching.
                item = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
                item.Children.Add(input);
                // Inputs always sit one column to the right of their label.
                Grid.SetColumn(item, column + 1);
                grid.Children.Add(item);
                return input;
            }

            /// <summary>
            /// Adds a label in the given cell. The right margin comes from the related-right
            /// resource, and the top margin lets a label line up with a control that has its own
            /// top margin.
            /// </summary>
            private void AddLabel(Grid grid, int row, int column, string labelKey, Control target,
                double top = 0)
            {
                // Target makes the label's access key move focus to the control.
                Label label = new Label
                {
                    Content = labelKey.Translate(),
                    Target = target,
                    Margin = new Thickness(0, top, ((Thickness)FindResource("Layout.Margin.RelatedRight")).Right, 0)
                };
                // Every label uses the LabelLeft style.
                label.SetResourceReference(StyleProperty, "LabelLeft");
                Grid.SetRow(label, row);
                Grid.SetColumn(label, column);
                grid.Children.Add(label);
            }

            /// <summary>
            /// The glyph is placed in Tag and not in Content; the tooltip is translated from the
            /// hint key.
            /// </summary>
            private Button AddRightButton(Panel item, string glyph, string hintKey, string style)
            {
                // Content is left unset, so what the button shows depends on its style.
                Button button = new Button { Tag = glyph, ToolTip = hintKey.Translate() };
                button.SetResourceReference(StyleProperty, style);
                item.Children.Add(button);
                return button;
            }

            /// <summary>
            /// Adds a card with a muted label, a large value and a hidden note, and returns the
            /// value. Four calls make columns 0, 2, 4 and 6, with gap columns 1, 3 and 5.
            /// </summary>
            private TextBlock AddTile(Grid tiles, string labelKey, out TextBlock note)
            {
                // A gap column goes before every tile except the first, so there is none at either
                // edge.
                if (tiles.ColumnDefinitions.Count > 0)
                {
                    tiles.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = (GridLength)FindResource("Layout.Column.Gap.Related") });
                }
                // Star column, so all tiles share the width evenly.
                tiles.ColumnDefinitions.Add(new ColumnDefinition());
                // "-" stays until Render first writes the value.
                TextBlock value = new TextBlock { FontSize = TileFontSize, FontWeight = FontWeights.SemiBold, Text = "-" };
                value.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
                note = Muted(string.Empty);
                // The note stays collapsed until Render makes it visible.
                note.Visibility = Visibility.Collapsed;
                StackPanel panel = new StackPanel();
                panel.Children.Add(Muted(labelKey.Translate()));
                panel.Children.Add(value);
                panel.Children.Add(note);
                Border tile = new Border { Child = panel };
                tile.SetResourceReference(StyleProperty, "CardSectionBorderStyle");
                // The tile goes in the column just added, which is always the last one.
                Grid.SetColumn(tile, tiles.ColumnDefinitions.Count - 1);
                tiles.Children.Add(tile);
                return value;
            }

            /// <summary>
            /// Appends a row with a muted label and a trimmed value, and returns the value. Only
            /// the first row has no top margin.
            /// </summary>
            private TextBlock AddDetail(Grid grid, string labelKey)
            {
                // The current row count is the index of the row about to be added.
                int row = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Spacing goes between rows, not above the first one.
                Thickness margin = row == 0
                    ? new Thickness()
                    : (Thickness)FindResource("Layout.Margin.LabelTop");
                TextBlock label = Muted(labelKey.Translate());
                label.Margin = margin;
                // The value takes the label's top margin so both sit on the same line, with a gap
                // from the label on the left.
                TextBlock detail = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(((Thickness)FindResource("Layout.Margin.RelatedLeft")).Left,
                        margin.Top, 0, 0)
                };
                Grid.SetRow(label, row);
                Grid.SetRow(detail, row);
                Grid.SetColumn(detail, 1);
                grid.Children.Add(label);
                grid.Children.Add(detail);
                return detail;
            }

            /// <summary>
            /// Semibold primary-colored text for the translated key.
            /// </summary>
            private TextBlock Heading(string key)
            {
                TextBlock text = new TextBlock
                { Text = key.Translate(), FontWeight = FontWeights.SemiBold };
                text.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
                return text;
            }

            /// <summary>
            /// Wrapping text in the muted color, used for labels and notes.
            /// </summary>
            private TextBlock Muted(string text)
            {
                TextBlock value = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
                value.SetResourceReference(TextBlock.ForegroundProperty, "Text.Muted");
                return value;
            }

            /// <summary>
            /// Builds a rounded badge whose border, fill and text all come from one color resource.
            /// The fill is at 18% opacity and the border at 55%, while the text uses the full
            /// color.
            /// </summary>
            private Border Badge(string text, string colorKey)
            {
                // The resource must be a SolidColorBrush or the cast throws. The color is read
                // once, but Render rebuilds badges on every redraw.
                Color color = ((SolidColorBrush)FindResource(colorKey)).Color;
                return new Border
                {
                    CornerRadius = BadgeRadius,
                    Padding = BadgePadding,
                    BorderThickness = new Thickness(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(color) { Opacity = 0.18 },
                    BorderBrush = new SolidColorBrush(color) { Opacity = 0.55 },
                    Child = new TextBlock
                    {
                        Text = text,
                        FontSize = SmallFontSize,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(color)
                    }
                };
            }

            /// <summary>
            /// Maps a step key to a color resource: download to info, capture to accent, and any
            /// other step, including start, to muted.
            /// </summary>
            private static string StepColor(string stepKey)
            {
                switch (stepKey)
                {
                    case StepDownload:
                        return "Status.Info.Background";
                    case StepCapture:
                        return "Accent.Background";
                    default:
                        return "Text.Muted";
                }
            }

            /// <summary>
            /// Builds the calendar card: a navigation row around the month title, Monday-first
            /// weekday names, and the day grid that ShowMonth fills.
            /// </summary>
            private UIElement CreateCalendar()
            {
                // The two navigation buttons show whatever their style gives them for this
                // content.
                Button previous = new Button { Content = "" };
                previous.SetResourceReference(StyleProperty, "SecondaryIconButtonStyle");
                // Moves the shown month one back from the month stored by the last ShowMonth call.
                previous.Click += delegate { ShowMonth(_calendarMonth.AddMonths(-1)); };
                Button next = new Button { Content = "" };
                next.SetResourceReference(StyleProperty, "SecondaryIconButtonStyle");
                // Moves the shown month one forward from the month stored by the last ShowMonth
                // call.
                next.Click += delegate { ShowMonth(_calendarMonth.AddMonths(1)); };
                DockPanel nav = new DockPanel();
                DockPanel.SetDock(previous, Dock.Left);
                DockPanel.SetDock(next, Dock.Right);
                nav.Children.Add(previous);
                nav.Children.Add(next);
                nav.Children.Add(_month);
                System.Windows.Controls.Primitives.UniformGrid header =
                    new System.Windows.Controls.Primitives.UniformGrid
                    {
                        Columns = 7,
                        Margin = (Thickness)FindResource("Layout.Margin.RelatedTop")
                    };
                // Monday comes first, matching the offset that ShowMonth computes.
                foreach (string day in new[]
                    { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" })
                {
                    TextBlock name = new TextBlock
                    {
                        Text = ("Calendar_" + day + "Short").Translate(),
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    name.SetResourceReference(StyleProperty, "CalendarHeaderTextStyle");
                    header.Children.Add(name);
                }
                // A fixed width keeps the seven columns the same size in every month.
                StackPanel panel = new StackPanel { Width = 196 };
                panel.Children.Add(nav);
                panel.Children.Add(header);
                panel.Children.Add(_days);
                Border border = new Border { Child = panel };
                border.SetResourceReference(StyleProperty, "CardSectionBorderStyle");
                return border;
            }

            /// <summary>
            /// Opens on the month of the date already typed, or on today's month if the box is
            /// blank or cannot be parsed.
            /// </summary>
            private void OpenCalendar()
            {
                // Parsed with the same culture as Start, so the month shown matches the date that
                // would be used.
                DateTime month = DateTime.TryParse(_oldest.Text, CultureInfo.CurrentCulture,
                    DateTimeStyles.None, out DateTime selected) ? selected.Date : DateTime.Today;
                // ShowMonth expects the first day of a month, because the grid offset is counted
                // from that day.
                ShowMonth(new DateTime(month.Year, month.Month, 1));
                _calendar.IsOpen = true;
            }

            /// <summary>
            /// Fills the 42 cells starting on the Monday on or before the first of the month. Days
            /// of other months are shown but disabled, and the day matching the typed date is
            /// marked as selected.
            /// </summary>
            private void ShowMonth(DateTime month)
            {
                _calendarMonth = month;
                _month.Text = month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
                // Parsed again on each call so that the selection follows the box as the user
                // moves between months.
                DateTime? selected = DateTime.TryParse(_oldest.Text, CultureInfo.CurrentCulture,
                    DateTimeStyles.None, out DateTime value)
                    ? value.Date
                    : (DateTime?)null;
                _days.Children.Clear();
                // Turns DayOfWeek, where Sunday is 0, into a Monday-first index: Monday gives 0
                // and Sunday gives 6. A month starting on Wednesday gives 2, so the first cell is
                // the Monday two days earlier.
                int offset = ((int)month.DayOfWeek + 6) % 7;
                // 42 cells always fill the six rows set on _days.
                for (int i = 0; i < 42; i++)
                {
                    // Negative offsets step back into the previous month, and cells past the end
                    // run into the next month.
                    DateTime date = month.AddDays(i - offset);
                    // Only days of the shown month can be picked.
                    bool current = date.Month == month.Month;
                    // The day object is the button's DataContext, where the day button style can
                    // bind to its flags. HasSnapshots is always true here.
                    DocumentEditHistoryCompareCalendarDay day =
                        new DocumentEditHistoryCompareCalendarDay
                        {
                            Date = date,
                            DayText = date.Day.ToString(CultureInfo.CurrentCulture),
                            HasDate = current,
                            IsEnabled = current,
                            HasSnapshots = true,
                            IsSelected = selected.HasValue && date == selected.Value
                        };
                    // Enabled state and visibility are copied from the day object.
                    Button button = new Button
                    {
                        DataContext = day,
                        Content = day.DayText,
                        IsEnabled = day.IsEnabled,
                        Visibility = day.Visibility
                    };
                    button.SetResourceReference(StyleProperty, "CalendarDayButtonStyle");
                    // The date is captured per cell, so each button writes its own day in short
                    // date format and closes the popup.
                    button.Click += delegate
                    {
                        _oldest.Text = date.ToString("d", CultureInfo.CurrentCulture);
                        _calendar.IsOpen = false;
                    };
                    _days.Children.Add(button);
                }
            }

            /// <summary>
            /// Redraws every value from the last status and the current UTC time. It runs on each
            /// update, on each timer tick, at construction and on exit.
            /// </summary>
            private void Render()
            {
                // Copied once so that the whole redraw reads a single status object.
                DocumentEditHistoryCollectorStatus status = _status;
                DateTime now = DateTime.UtcNow;
                // A null workers list counts as empty.
                IReadOnlyList<DocumentEditHistoryCollectorWorker> workers = status.Workers ?? Array.Empty<DocumentEditHistoryCollectorWorker>();
                string badge;
                string badgeColor;
                // Badge priority: an error wins, and a finished run shows finished. Otherwise an
                // exit request shows ending, then loading, then ready before start, then waiting
                // while the next check lies in the future, and running in all other cases.
                if (status.Error != null) { badge = "BadgeError";   badgeColor = "Status.Error.Background"; }
                else if (!status.Finished) {
                    if (!_exit.IsEnabled)                                  { badge = "BadgeEnding";  badgeColor = "Status.Warning.Background"; }
                    else if (status.Loading)                               { badge = "BadgeLoading"; badgeColor = "Status.Info.Background"; }
                    else if (!status.Started)                              { badge = "BadgeReady";   badgeColor = "Text.Muted"; }
                    else if (status.NextCheckUtc > now)                    { badge = "BadgeWaiting"; badgeColor = "Status.Warning.Background"; }
                    else                                                   { badge = "BadgeRunning"; badgeColor = "Accent.Background"; }
                }
                else                                                       { badge = "BadgeFinished"; badgeColor = "Accent.Background"; }
                // The badge key is appended to a common prefix before translation.
                _stateBadge.Child = Badge(("DocumentEditHistoryCollector_" + badge).Translate(), badgeColor);
                // Workers not in the capture step. This count is used in the collecting text and
                // as the instance count badge in RenderWorkers.
                int work = workers.Count(worker => worker.StepKey != StepCapture);
                // State text priority: error, loading, ready before start, finished, then waiting
                // for the next check at local short time when no version is set, working on a
                // version with its step and the time in that step, collecting with the count of
                // non-capturing workers and downloading workers, and otherwise searching.
                _state.Text = status.Error != null
                    ? status.Error
                    : status.Loading ? "DocumentEditHistoryCollector_Loading".Translate()
                    : status.Started ? status.Finished ? "DocumentEditHistoryCollector_Finished".Translate()
                    : status.Version <= 0 && status.NextCheckUtc > now
                        ? "DocumentEditHistoryCollector_Waiting".Translate(status.NextCheckUtc.ToLocalTime().ToString("t"))
                    : status.Version > 0 ? "DocumentEditHistoryCollector_Working".Translate(status.Version,
                        status.StepKey.Translate(), Format(now - status.StepStartedUtc))
                    : workers.Count > 0
                        ? "DocumentEditHistoryCollector_Collecting".Translate(work,
                            workers.Count(worker => worker.StepKey == StepDownload))
                    : "DocumentEditHistoryCollector_Searching".Translate()
                    : "DocumentEditHistoryCollector_Ready".Translate();
                // Before a run starts, elapsed time is zero, which Format shows as "0:00".
                TimeSpan elapsed = status.Started ? now - status.StartedUtc : TimeSpan.Zero;
                // Average time per collected version across the run: 30 minutes for 12 versions
                // gives 2:30. It stays null until one has been collected.
                TimeSpan? average = status.Started && status.Collected > 0
                    ? TimeSpan.FromTicks(elapsed.Ticks / status.Collected)
                    : (TimeSpan?)null;
                // Targets not yet collected or skipped, kept at zero or above. For example 200
                // targets, 45 collected and 5 skipped leave 150.
                int remaining = Math.Max(0, status.TotalTargets - status.TotalCollected - status.TotalSkipped);
                _collected.Text = status.Collected.ToString(CultureInfo.CurrentCulture);
                _failed.Text = "DocumentEditHistoryCollector_FailedValue".Translate(status.Failed);
                _failed.Visibility = status.Failed > 0 ? Visibility.Visible : Visibility.Collapsed;
                _average.Text = Format(average);
                _recent.Text = "DocumentEditHistoryCollector_RecentAverage".Translate(Format(status.RecentAverage));
                _recent.Visibility = status.RecentAverage != null && !status.Finished
                    ? Visibility.Visible : Visibility.Collapsed;
                _running.Text = Long(elapsed);
                // Remaining time is the recent average, or the overall average when there is none,
                // multiplied by the remaining count: 2:00 times 30 gives one hour. With no average
                // at all the tile shows "-".
                _remaining.Text = Long((status.RecentAverage ?? average) == null
                    ? null
                    : TimeSpan.FromTicks((status.RecentAverage ?? average).Value.Ticks * remaining));
                // Counts skipped targets as done: 45 plus 5 of 200 gives 0.25. With no targets the
                // bar shows 0.
                double progress = status.TotalTargets > 0
                    ? (double)(status.TotalCollected + status.TotalSkipped) / status.TotalTargets
                    : 0;
                _progress.Value = progress;
                // P1 gives one decimal place in the current culture, so 0.25 shows as 25.0 % or
                // similar. It stays empty while there are no targets.
                _totalPercent.Text = status.TotalTargets > 0
                    ? progress.ToString("P1", CultureInfo.CurrentCulture)
                    : string.Empty;
                // A latest value of zero or less shows as "-".
                _total.Text = "DocumentEditHistoryCollector_AllValue".Translate(status.TotalCollected,
                    status.TotalTargets, status.TotalSkipped, status.InProgress,
                    status.Latest > 0 ? status.Latest.ToString() : "-");
                // The step badges are built again on each redraw.
                _durations.Children.Clear();
                // Each tuple holds the step key, the total time spent in that step, the number of
                // times it ran, and the last duration. Capture uses the collected count as its
                // number of runs.
                foreach (var phase in new[]
                {
                    (StepDownload, status.DownloadTotal, status.Downloaded, status.LastDownload),
                    (StepStart, status.StartTotal, status.Starts, status.LastStart),
                    (StepCapture, status.CaptureTotal, status.Collected, status.LastCapture)
                })
                {
                    // The average per run is the total divided by the count, so 10 minutes over 4
                    // downloads gives 2:30; a count of zero gives "-". The badge color comes from
                    // StepColor.
                    Border durationBadge = Badge("DocumentEditHistoryCollector_DurationBadge".Translate(
                        phase.Item1.Translate(), Format(phase.Item3 <= 0
                            ? (TimeSpan?)null
                            : TimeSpan.FromTicks(phase.Item2.Ticks / phase.Item3)),
                        Format(phase.Item4)), StepColor(phase.Item1));
                    durationBadge.Margin = (Thickness)FindResource("Layout.Margin.WrapItem");
                    _durations.Children.Add(durationBadge);
                }
                // Applied together with the per-badge margins from the wrap-item resource.
                _durations.Margin = (Thickness)FindResource("Layout.Margin.WrapCompensation");
                // Hidden until at least one worker is reported.
                _instances.Visibility = workers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // The instance count badge receives the count of non-capturing workers, not the
                // total number of workers.
                RenderWorkers(workers, work, status.Pool, now);
                SetDetail(_last, status.LastVersion);
                SetDetail(_database, status.Database);
                SetDetail(_storage, status.Folder);
            }

            /// <summary>
            /// Shows "-" for a missing value, and the full text as a tooltip because the value is
            /// trimmed with an ellipsis.
            /// </summary>
            private static void SetDetail(TextBlock detail, string text)
            {
                detail.Text = text ?? "-";
                detail.ToolTip = text;
            }

            /// <summary>
            /// Below one day, or when missing, this is the same as Format. From one day on it shows
            /// whole days and the hours part: 1 day 3 hours passes 1 and 3 to the days text.
            /// </summary>
            private static string Long(TimeSpan? duration)
            {
                return duration == null || duration.Value.TotalDays < 1
                    ? Format(duration)
                    : "DocumentEditHistoryCollector_DaysValue".Translate(
                        (int)duration.Value.TotalDays, duration.Value.Hours);
            }

            /// <summary>
            /// Rebuilds the instances header and lays the workers out in two columns, filling the
            /// left column top to bottom before the right one.
            /// </summary>
            private void RenderWorkers(IReadOnlyList<DocumentEditHistoryCollectorWorker> workers, int instances, int pool, DateTime now)
            {
                _instanceHeader.Children.Clear();
                TextBlock heading = Heading("DocumentEditHistoryCollector_Instances");
                heading.VerticalAlignment = VerticalAlignment.Center;
                heading.Margin = (Thickness)FindResource("Layout.Margin.RelatedRight");
                _instanceHeader.Children.Add(heading);
                // The instance badge is muted and the pool badge uses the info color, with the
                // pool size as its argument.
                _instanceHeader.Children.Add(Badge(instances.ToString(CultureInfo.CurrentCulture), "Text.Muted"));
                Border poolBadge = Badge("DocumentEditHistoryCollector_PoolShort".Translate(pool), "Status.Info.Background");
                poolBadge.Margin = (Thickness)FindResource("Layout.Margin.RelatedLeft");
                _instanceHeader.Children.Add(poolBadge);
                // Ordered by step: capture first, then download, then other ready workers, with
                // workers that are not ready last. Within each group, the worker whose step
                // started earliest comes first.
                List<DocumentEditHistoryCollectorWorker> ordered = workers
                    .OrderBy(worker => !worker.Ready ? 3 : worker.StepKey == StepCapture ? 0
                        : worker.StepKey == StepDownload ? 1 : 2)
                    .ThenBy(worker => worker.StepStartedUtc)
                    .ToList();
                // Half the workers rounded up: 5 workers give 3 rows, so workers 0 to 2 fill the
                // left column and workers 3 and 4 fill the first two rows on the right.
                int rows = (ordered.Count + 1) / 2;
                _instanceRows.Children.Clear();
                // Rows from the previous redraw are removed before the new count is added.
                _instanceRows.RowDefinitions.Clear();
                for (int i = 0; i < rows; i++)
                {
                    _instanceRows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                // Each worker row is its own grid with process id, step badge, version and time in
                // step.
                for (int i = 0; i < ordered.Count; i++)
                {
                    DocumentEditHistoryCollectorWorker worker = ordered[i];
                    // Column widths are fixed so that the fields line up across rows and across
                    // both columns.
                    Grid row = new Grid { MinHeight = (double)FindResource("Control.Height.Compact") };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    TextBlock process = Muted(worker.ProcessId.ToString(CultureInfo.InvariantCulture));
                    process.VerticalAlignment = VerticalAlignment.Center;
                    // A worker counts as active only when it is ready and has a version above
                    // zero; only then are its step and version shown.
                    bool active = worker.Ready && worker.Version > 0;
                    // Shows starting for a worker that is not ready, the translated step for an
                    // active one, and idle otherwise. Only active workers get a step color.
                    Border step = Badge(!worker.Ready ? "DocumentEditHistoryCollector_WorkerStarting".Translate()
                        : active ? worker.StepKey.Translate()
                        : "DocumentEditHistoryCollector_WorkerIdle".Translate(),
                        active ? StepColor(worker.StepKey) : "Text.Muted");
                    step.HorizontalAlignment = HorizontalAlignment.Left;
                    TextBlock version = new TextBlock
                    {
                        Text = active ? "DocumentEditHistoryCollector_VersionValue".Translate(worker.Version)
                            : string.Empty,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Time since this worker's step started, taken from the same now value as the
                    // rest of the redraw.
                    TextBlock time = Muted(Format(now - worker.StepStartedUtc));
                    time.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(step, 1);
                    Grid.SetColumn(version, 2);
                    Grid.SetColumn(time, 3);
                    row.Children.Add(process);
                    row.Children.Add(step);
                    row.Children.Add(version);
                    row.Children.Add(time);
                    // The row index wraps at the row count, so with 3 rows worker 4 lands in row
                    // 1.
                    Grid.SetRow(row, i % rows);
                    // The first half goes in column 0 and the rest in column 2; column 1 is the
                    // gap.
                    Grid.SetColumn(row, i < rows ? 0 : 2);
                    _instanceRows.Children.Add(row);
                }
            }
        }
    }
}
