/*
 * Builds and runs a modal WPF window that follows the Revit TaskDialog contract: callers set text,
 * icon, common buttons and up to four command links, then call Show or ShowDialog and read the
 * TaskDialogResult. Every content setter updates visibility right away, so empty parts collapse
 * and separators appear only between parts that are shown. Visibility changes cascade: command
 * links drive which common buttons show, that drives whether the footer shows, and the footer then
 * lays out its buttons in a grid that wraps to the available width. Each click handler stores a
 * result before closing, and OnClosing fills in Cancel or Close when the window is closed without
 * a choice.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Autodesk.Revit.UI;
using telretia.UI;
using telretia.UI.UserControls;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;

namespace telretia.Core
{
    /// <summary>
    /// Modern WPF task dialog modeled after the native Revit API TaskDialog contract.
    /// </summary>
    public partial class telretiaDialog : Window
    {
        /// <summary>
        /// Id for the dialog; ConfigureOnlineHelpLink also uses it as the lookup key for the help
        /// link.
        /// </summary>
        private string _id = string.Empty;
        /// <summary>
        /// Starts at the enum's default value and is set only by CloseWithResult or OnClosing; Show
        /// returns it after the modal loop ends.
        /// </summary>
        private TaskDialogResult _result;
        /// <summary>
        /// Keeps the requested buttons even while command links force only Cancel to show, so
        /// hiding every link brings these buttons back.
        /// </summary>
        private TaskDialogCommonButtons _commonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;

        /// <summary>
        /// Gets or sets the common window buttons shown at the bottom of the dialog.
        /// </summary>
        public TaskDialogCommonButtons CommonButtons
        {
            get { return _commonButtons; }
            set
            {
                _commonButtons = value;
                Logger.Write(string.Format("Common buttons set. Buttons: {0}", _commonButtons), LogLevel.Debug);
                // The setter applies the change to the buttons right away, so callers can set
                // CommonButtons before or after adding command links.
                UpdateCommonButtonsVisibility();
            }
        }

        /// <summary>
        /// Gets the result that was selected or produced by closing the dialog.
        /// </summary>
        public TaskDialogResult Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Gets or sets the main instruction text.
        /// </summary>
        public string MainInstruction
        {
            get { return MainInstructionTextBox.Text; }
            set { SetDialogText(MainInstructionTextBox, value, "MainInstruction"); }
        }

        /// <summary>
        /// Gets or sets the main content text.
        /// </summary>
        public string MainContent
        {
            get { return MainContentTextBox.Text; }
            set { SetDialogText(MainContentTextBox, value, "MainContent"); }
        }

        /// <summary>
        /// Gets or sets the header above the expandable details content.
        /// </summary>
        public string DetailsHeader
        {
            get { return DetailsHeaderTextBlock.Text; }
            set
            {
                // The header sits inside DetailsPanel, so it shows only when DetailsContent also
                // has text; on its own it never makes the details area appear.
                DetailsHeaderTextBlock.Text = value ?? string.Empty;
                DetailsHeaderTextBlock.Visibility = string.IsNullOrWhiteSpace(value)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                // Adds a small top gap between header and content only when a header is shown, so
                // content alone starts flush.
                DetailsContentTextBox.Margin = string.IsNullOrWhiteSpace(value)
                    ? new Thickness(0)
                    : (Thickness)FindResource("Layout.Margin.LabelTop");
            }
        }

        /// <summary>
        /// Gets or sets the expandable details text.
        /// </summary>
        public string DetailsContent
        {
            get { return DetailsContentTextBox.Text; }
            set
            {
                DetailsContentTextBox.Text = value ?? string.Empty;
                // Whitespace-only text counts as empty, so it hides the whole details area, header
                // included.
                DetailsPanel.Visibility = string.IsNullOrWhiteSpace(value)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                // Whether details are visible changes whether the main area and the separators are
                // shown.
                UpdateContentSeparators();
                Logger.Write(string.Format("DetailsContent set. HasText: {0}", !string.IsNullOrWhiteSpace(value)), LogLevel.Debug);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="telretiaDialog"/> class.
        /// </summary>
        public telretiaDialog(string title, string id, TaskDialogIcon icon = TaskDialogIcon.TaskDialogIconNone)
        {
            // Must run first: the named controls and the layout resources read through
            // FindResource exist only after the XAML is loaded.
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);
            _id = id;
            Title = title;
            // Setting empty strings collapses both text boxes, so a dialog that never receives
            // text shows no blank lines.
            MainInstruction = string.Empty;
            MainContent = string.Empty;
            // Runs the setter so the buttons are shown now; the field default alone would not
            // change any control.
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
            // Hides all four links and then re-runs the common button and separator updates, so
            // the footer starts in a consistent state.
            ClearCommandLinks();
            RegisterResultHandlers();
            // Runs after the buttons are set up because it recomputes the footer visibility, which
            // depends on both the buttons and the help link.
            ConfigureOnlineHelpLink();
            // Set last because UpdateContentSeparators, run from SetIcon, needs the icon state to
            // decide whether the main area is shown.
            SetIcon(icon);
            Logger.Write(string.Format("Task dialog initialized. Title: {0}, Id: {1}, Icon: {2}", title, id, icon), LogLevel.Debug);
        }

        /// <summary>
        /// Shows the configured task dialog and returns its result.
        /// </summary>
        public TaskDialogResult Show()
        {
            return ShowAsTaskDialog();
        }

        /// <summary>
        /// Shows the configured task dialog and returns its result.
        /// </summary>
        public new TaskDialogResult ShowDialog()
        {
            return ShowAsTaskDialog();
        }

        /// <summary>
        /// Adds a command link using only its main instruction.
        /// </summary>
        /// <param name="commandLinkId">Command link identifier.</param>
        /// <param name="mainContent">Main command link text.</param>
        public void AddCommandLink(TaskDialogCommandLinkId commandLinkId, string mainContent)
        {
            AddCommandLink(commandLinkId, mainContent, null);
        }

        /// <summary>
        /// Adds a supported command link.
        /// </summary>
        /// <param name="commandLinkId">Command link identifier.</param>
        /// <param name="mainContent">Main command link text.</param>
        /// <param name="supportingContent">Optional supporting command link text.</param>
        public void AddCommandLink(TaskDialogCommandLinkId commandLinkId, string mainContent, string supportingContent)
        {
            // Maps the id to one of the four XAML buttons; any id outside CommandLink1 to
            // CommandLink4 gives null.
            Button commandLinkButton = GetCommandLinkButton(commandLinkId);
            if (commandLinkButton == null)
            {
                throw new ArgumentOutOfRangeException("commandLinkId", commandLinkId, "Unsupported command link id.");
            }

            // Empty or whitespace main text hides the link instead of adding it, so a link added
            // earlier can be removed this way.
            if (string.IsNullOrWhiteSpace(mainContent))
            {
                HideCommandLink(commandLinkButton);
                UpdateCommandLinksVisibility();
                Logger.Write(string.Format("Command link hidden because main content is empty. Id: {0}", commandLinkId), LogLevel.Warning);
                return;
            }

            SetCommandLinkContent(commandLinkButton, mainContent, supportingContent);
            commandLinkButton.Visibility = Visibility.Visible;
            // Re-runs the link layout, which also switches the common buttons to Cancel only while
            // any link is visible.
            UpdateCommandLinksVisibility();
            Logger.Write(string.Format("Command link configured. Id: {0}, HasSupportingContent: {1}",
                commandLinkId, !string.IsNullOrWhiteSpace(supportingContent)), LogLevel.Debug);
        }

        /// <summary>
        /// Each link is hidden and its content reset to an empty string before the shared
        /// visibility update runs once.
        /// </summary>
        private void ClearCommandLinks()
        {
            HideCommandLink(CommandLink1);
            HideCommandLink(CommandLink2);
            HideCommandLink(CommandLink3);
            HideCommandLink(CommandLink4);
            UpdateCommandLinksVisibility();
            Logger.Write("Command links cleared.", LogLevel.Debug);
        }

        /// <summary>
        /// Blocks until the window closes, then returns whatever result CloseWithResult or
        /// OnClosing stored.
        /// </summary>
        private TaskDialogResult ShowAsTaskDialog()
        {
            try
            {
                Logger.Write("Opening task dialog as modal window. Title: " + Title + ", Id: " + _id, LogLevel.Debug);
                base.ShowDialog();
                Logger.Write(string.Format("Task dialog closed. Result: {0}", _result), LogLevel.Debug);
                return _result;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // Any exception from showing the window is logged and turned into None rather than
                // passed to the caller.
                return TaskDialogResult.None;
            }
        }

        private void ConfigureOnlineHelpLink()
        {
            try
            {
                // A lookup that returns nothing, or returns the id itself, is treated as having no
                // help link.
                string link = i18n.GetString(_id);
                Uri helpUri = null;
                // A link is accepted only if it is an absolute http or https address; anything
                // else hides the help text.
                bool hasHelpLink = !string.IsNullOrWhiteSpace(link)
                    && !string.Equals(link, _id, StringComparison.Ordinal)
                    && Uri.TryCreate(link, UriKind.Absolute, out helpUri)
                    && (helpUri.Scheme == Uri.UriSchemeHttp || helpUri.Scheme == Uri.UriSchemeHttps);

                OnlineHelpHyperlink.NavigateUri = hasHelpLink ? helpUri : null;
                OnlineHelpTextBlock.Visibility = hasHelpLink ? Visibility.Visible : Visibility.Collapsed;
                // The caption is looked up only when a link exists; otherwise the XAML default
                // text stays.
                OnlineHelpRun.Text = hasHelpLink ? i18n.GetString("OnlineHelpCaption") : "Online Help";
                Logger.Write(hasHelpLink
                    ? "Online help link enabled. Id: " + _id + ", Link: " + helpUri.AbsoluteUri
                    : "No online help link found. Id: " + _id, LogLevel.Debug);
                // The footer stays visible when only the help link is shown and no buttons are.
                UpdateCommonButtonsAreaVisibility();
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                // On failure the help link is cleared and hidden, so a later click can never open
                // a half-configured address.
                OnlineHelpHyperlink.NavigateUri = null;
                OnlineHelpTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        private void SetIcon(TaskDialogIcon icon)
        {
            try
            {
                // A null source, such as for the none icon, hides the icon column so the text
                // moves to the left edge.
                ImageSource iconSource = TaskDialogIconCache.GetIcon(icon);
                if (iconSource == null)
                {
                    IconImage.Source = null;
                    IconGrid.Visibility = Visibility.Collapsed;
                    Logger.Write(string.Format("Task dialog icon hidden. Icon: {0}", icon), LogLevel.Debug);
                    return;
                }

                IconImage.Source = iconSource;
                IconGrid.Visibility = Visibility.Visible;
                Logger.Write(string.Format("Task dialog icon set. Icon: {0}", icon), LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                IconImage.Source = null;
                IconGrid.Visibility = Visibility.Collapsed;
            }
            finally
            {
                // Runs on every path, including failure, because the icon alone is enough to keep
                // the main area visible.
                UpdateContentSeparators();
            }
        }

        private void OnlineHelp_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Write("Opening online help: " + e.Uri.AbsoluteUri, LogLevel.Debug);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                // Shell execution hands the http or https address to the system's default handler.
                startInfo.FileName = e.Uri.AbsoluteUri;
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
                // Marked handled only after the process starts; on failure the error is logged and
                // the event stays unhandled.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void UpdateCommonButtonsVisibility()
        {
            // Command links take over the choices: while any link is visible only Cancel is shown,
            // whatever CommonButtons holds.
            bool hasCommandLinks = HasVisibleCommandLinks();

            TaskDialogCommonButtons effectiveButtons = hasCommandLinks
                ? TaskDialogCommonButtons.Cancel
                : _commonButtons;

            OkButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.Ok)
                ? Visibility.Visible
                : Visibility.Collapsed;
            YesButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.Yes)
                ? Visibility.Visible
                : Visibility.Collapsed;
            NoButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.No)
                ? Visibility.Visible
                : Visibility.Collapsed;
            RetryButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.Retry)
                ? Visibility.Visible
                : Visibility.Collapsed;
            CancelButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.Cancel)
                ? Visibility.Visible
                : Visibility.Collapsed;
            CloseButton.Visibility = HasCommonButton(effectiveButtons, TaskDialogCommonButtons.Close)
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateCommonButtonsAreaVisibility();
            Logger.Write(string.Format("Common buttons visibility updated. HasCommandLinks: {0}, EffectiveButtons: {1}",
                hasCommandLinks, effectiveButtons), LogLevel.Debug);
        }

        private bool HasCommonButton(TaskDialogCommonButtons buttons, TaskDialogCommonButtons button)
        {
            // Tests a single flag, so for Ok | Cancel the Ok test gives (Ok | Cancel) & Ok == Ok,
            // which is true.
            return (buttons & button) == button;
        }

        private bool HasVisibleCommandLinks()
        {
            return CommandLink1.Visibility == Visibility.Visible
                || CommandLink2.Visibility == Visibility.Visible
                || CommandLink3.Visibility == Visibility.Visible
                || CommandLink4.Visibility == Visibility.Visible;
        }

        private void UpdateCommonButtonsAreaVisibility()
        {
            // Whether any common button is shown; the footer stays hidden when neither buttons nor
            // the help link are visible.
            bool hasCommonButtons = OkButton.Visibility == Visibility.Visible
                || YesButton.Visibility == Visibility.Visible
                || NoButton.Visibility == Visibility.Visible
                || RetryButton.Visibility == Visibility.Visible
                || CancelButton.Visibility == Visibility.Visible
                || CloseButton.Visibility == Visibility.Visible;

            bool hasOnlineHelp = OnlineHelpTextBlock.Visibility == Visibility.Visible;

            CommonButtonsGrid.Visibility = hasCommonButtons || hasOnlineHelp
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Re-lays out the buttons on every visibility change, because the number of visible
            // buttons decides the grid shape.
            UpdateCommonButtonsLayout();
        }

        private void FooterContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only width changes matter; height-only changes skip the layout pass.
            if (e.WidthChanged)
            {
                // Wrapping decisions depend on the available dialog width.
                UpdateCommonButtonsLayout();
            }
        }

        private void UpdateCommonButtonsLayout()
        {
            // Only visible buttons take part, in XAML order: Ok, Yes, No, Retry, Cancel, Close.
            Button[] visibleButtons = CommonButtonsPanel.Children.OfType<Button>()
                .Where(button => button.Visibility == Visibility.Visible)
                .ToArray();
            double buttonMargin = (double)FindResource("Layout.Gap.Related");
            // Before the first layout pass ActualWidth is 0, so the dialog's minimum width of 360
            // is used instead.
            double availableWidth = FooterContentGrid.ActualWidth > 0
                ? FooterContentGrid.ActualWidth
                : DialogContentGrid.MinWidth;

            // The grid shape is rebuilt from scratch on each call, so old rows and columns from an
            // earlier width never linger.
            CommonButtonsPanel.ColumnDefinitions.Clear();
            CommonButtonsPanel.RowDefinitions.Clear();

            double buttonWidth = 0;
            foreach (Button button in visibleButtons)
            {
                // Every button gets the width of the widest one, so a row of buttons has even
                // sizes.
                button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                buttonWidth = Math.Max(buttonWidth, button.DesiredSize.Width);
            }

            bool hasOnlineHelp = OnlineHelpTextBlock.Visibility == Visibility.Visible;
            // The margin is reset before measuring because DesiredSize includes the margin set by
            // the previous pass.
            OnlineHelpTextBlock.Margin = new Thickness(0);
            OnlineHelpTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double onlineHelpWidth = hasOnlineHelp ? OnlineHelpTextBlock.DesiredSize.Width : 0;
            // The help link moves below the buttons when buttons, gaps and help text do not fit on
            // one line; for example, three 80-wide buttons with 8 gaps and 70 of help text need
            // 334, which fits in 400 but not in 200.
            bool moveOnlineHelpBelowButtons = hasOnlineHelp && visibleButtons.Length > 0
                && buttonWidth * visibleButtons.Length + buttonMargin * visibleButtons.Length + onlineHelpWidth > availableWidth;

            // When moved, the button grid spans both footer columns so it can use the full width.
            Grid.SetColumn(CommonButtonsPanel, moveOnlineHelpBelowButtons ? 0 : 1);
            Grid.SetColumnSpan(CommonButtonsPanel, moveOnlineHelpBelowButtons ? 2 : 1);
            Grid.SetRow(OnlineHelpTextBlock, moveOnlineHelpBelowButtons ? 1 : 0);
            OnlineHelpTextBlock.Margin = moveOnlineHelpBelowButtons
                ? (Thickness)FindResource("Layout.Margin.RelatedTop")
                : new Thickness(0, 0, visibleButtons.Length > 0 ? buttonMargin : 0, 0);

            if (visibleButtons.Length == 0)
            {
                return;
            }

            // When the help link stays beside the buttons, its width and one gap are taken from
            // the space, so 400 minus 70 minus 8 leaves 322.
            double availableButtonsWidth = availableWidth
                - ((hasOnlineHelp && !moveOnlineHelpBelowButtons) ? onlineHelpWidth + buttonMargin : 0);
            // Caps the button width so one button is never wider than the space it has.
            buttonWidth = Math.Min(buttonWidth, availableButtonsWidth);
            // Each button after the first needs its width plus one gap, hence the extra margin:
            // with 322 wide, 80-wide buttons and gaps of 8, floor(330 / 88) is 3. At least one
            // button per row is always kept, even when the space is too small.
            int maxButtonsPerRow = Math.Max(1, Math.Min(visibleButtons.Length, (int)Math.Floor((availableButtonsWidth + buttonMargin) / (buttonWidth + buttonMargin))));
            // Rounded up so a partial last row gets its own row; three buttons at two per row need
            // two rows.
            int rows = (visibleButtons.Length + maxButtonsPerRow - 1) / maxButtonsPerRow;

            // Button columns alternate with fixed gap columns, so three per row gives widths 80,
            // 8, 80, 8, 80.
            for (int columnIndex = 0; columnIndex < maxButtonsPerRow; columnIndex++)
            {
                if (columnIndex > 0)
                {
                    CommonButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(buttonMargin) });
                }

                CommonButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(buttonWidth) });
            }

            // Button rows alternate with gap rows in the same way, so button rows sit at even
            // indexes.
            for (int rowIndex = 0; rowIndex < rows; rowIndex++)
            {
                if (rowIndex > 0)
                {
                    CommonButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(buttonMargin) });
                }

                CommonButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (int buttonIndex = 0; buttonIndex < visibleButtons.Length; buttonIndex++)
            {
                int rowIndex = buttonIndex / maxButtonsPerRow;
                int buttonsInRow = Math.Min(maxButtonsPerRow, visibleButtons.Length - (rowIndex * maxButtonsPerRow));
                // Multiplied by two to skip the gap rows between button rows.
                Grid.SetRow(visibleButtons[buttonIndex], rowIndex * 2);
                // A partial row is pushed to the right; with two per row, the third button goes
                // into column 2, under the second button.
                Grid.SetColumn(visibleButtons[buttonIndex], ((maxButtonsPerRow - buttonsInRow) + buttonIndex % maxButtonsPerRow) * 2);
            }
        }

        private void RegisterResultHandlers()
        {
            // Each button stores its own result before closing, so OnClosing sees a choice and
            // leaves it alone.
            OkButton.Click += delegate { CloseWithResult(TaskDialogResult.Ok); };
            YesButton.Click += delegate { CloseWithResult(TaskDialogResult.Yes); };
            NoButton.Click += delegate { CloseWithResult(TaskDialogResult.No); };
            RetryButton.Click += delegate { CloseWithResult(TaskDialogResult.Retry); };
            CancelButton.Click += delegate { CloseWithResult(TaskDialogResult.Cancel); };
            CloseButton.Click += delegate { CloseWithResult(TaskDialogResult.Close); };

            CommandLink1.Click += delegate { CloseWithResult(TaskDialogResult.CommandLink1); };
            CommandLink2.Click += delegate { CloseWithResult(TaskDialogResult.CommandLink2); };
            CommandLink3.Click += delegate { CloseWithResult(TaskDialogResult.CommandLink3); };
            CommandLink4.Click += delegate { CloseWithResult(TaskDialogResult.CommandLink4); };
        }

        /// <summary>
        /// Shared by MainInstruction and MainContent: null becomes empty text, and whitespace-only
        /// text collapses the box.
        /// </summary>
        private void SetDialogText(TextBox textBox, string value, string propertyName)
        {
            string text = value ?? string.Empty;
            textBox.Text = text;
            textBox.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
            UpdateContentSeparators();
            Logger.Write(string.Format("{0} set. HasText: {1}", propertyName, !string.IsNullOrWhiteSpace(text)), LogLevel.Debug);
        }

        private Button GetCommandLinkButton(TaskDialogCommandLinkId commandLinkId)
        {
            switch (commandLinkId)
            {
                case TaskDialogCommandLinkId.CommandLink1:
                    return CommandLink1;
                case TaskDialogCommandLinkId.CommandLink2:
                    return CommandLink2;
                case TaskDialogCommandLinkId.CommandLink3:
                    return CommandLink3;
                case TaskDialogCommandLinkId.CommandLink4:
                    return CommandLink4;
                default:
                    return null;
            }
        }

        private void SetCommandLinkContent(Button button, string mainContent, string supportingContent)
        {
            if (string.IsNullOrWhiteSpace(supportingContent))
            {
                // AccessText lets an underscore in the text mark an access key; in the two-line
                // form below, TextBlock shows underscores as plain text.
                button.Content = new AccessText
                {
                    Text = mainContent,
                    TextWrapping = TextWrapping.Wrap
                };
                return;
            }

            StackPanel panel = new StackPanel { Orientation = Orientation.Vertical };
            TextBlock mainTextBlock = new TextBlock { Text = mainContent, TextWrapping = TextWrapping.Wrap };
            // The supporting text is drawn smaller and dimmer under the main text, with the same
            // small top gap used for labels.
            TextBlock supportingTextBlock = new TextBlock
            {
                Text = supportingContent,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Opacity = 0.75,
                Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
            };
            panel.Children.Add(mainTextBlock);
            panel.Children.Add(supportingTextBlock);
            button.Content = panel;
        }

        private void HideCommandLink(Button button)
        {
            // The content is cleared as well as hidden, so old text or panels are not kept in a
            // hidden link.
            button.Content = string.Empty;
            button.Visibility = Visibility.Collapsed;
        }

        private void UpdateCommandLinksVisibility()
        {
            bool hasCommandLinks = CommandLink1.Visibility == Visibility.Visible
                || CommandLink2.Visibility == Visibility.Visible
                || CommandLink3.Visibility == Visibility.Visible
                || CommandLink4.Visibility == Visibility.Visible;

            bool isFirstCommandLink = true;
            // Only the first visible link gets no top margin, so the spacing holds when the
            // visible links are not consecutive, such as 2 and 4.
            foreach (Button commandLink in new[] { CommandLink1, CommandLink2, CommandLink3, CommandLink4 })
            {
                if (commandLink.Visibility != Visibility.Visible)
                {
                    continue;
                }

                commandLink.Margin = isFirstCommandLink
                    ? new Thickness(0)
                    : (Thickness)FindResource("Layout.Margin.RelatedTop");
                isFirstCommandLink = false;
            }

            CommandLinksGrid.Visibility = hasCommandLinks ? Visibility.Visible : Visibility.Collapsed;
            // Link visibility decides which common buttons are shown, so those are updated next.
            UpdateCommonButtonsVisibility();
            Logger.Write(string.Format("Command links visibility updated. HasCommandLinks: {0}", hasCommandLinks), LogLevel.Debug);
            // Separators are updated last because they depend on both link and button state.
            UpdateContentSeparators();
        }

        private void UpdateContentSeparators()
        {
            // The icon alone is enough to keep the main area visible, even with no text.
            bool hasMainArea = MainInstructionTextBox.Visibility == Visibility.Visible
                || MainContentTextBox.Visibility == Visibility.Visible
                || DetailsPanel.Visibility == Visibility.Visible
                || IconGrid.Visibility == Visibility.Visible;

            MainAreaGrid.Visibility = hasMainArea ? Visibility.Visible : Visibility.Collapsed;
            // Adds a section gap above the details only when instruction or content text is shown
            // above them.
            DetailsPanel.Margin = MainInstructionTextBox.Visibility == Visibility.Visible
                || MainContentTextBox.Visibility == Visibility.Visible
                ? (Thickness)FindResource("Layout.Margin.SectionTop")
                : new Thickness(0);
            // The separator above the links shows only when there is a main area above it.
            CommandLinksSeparator.Visibility = hasMainArea ? Visibility.Visible : Visibility.Collapsed;
            // The footer separator shows when anything is above it: the main area or the command
            // links.
            CommonButtonsSeparator.Visibility = hasMainArea || HasVisibleCommandLinks()
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Storing the result before Close matters: OnClosing fills in a default only while the
        /// result is still None.
        /// </summary>
        private void CloseWithResult(TaskDialogResult result)
        {
            _result = result;
            Logger.Write(string.Format("Task dialog result selected: {0}", _result), LogLevel.Debug);
            Close();
        }

        /// <summary>
        /// Raises the <see cref="Window.Closing"/> event and applies the result of a close action.
        /// </summary>
        /// <param name="e">Event data.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Reached when Close is called without a stored result or the title bar close is used;
            // clicking a button already set a result in CloseWithResult.
            if (_result == TaskDialogResult.None)
            {
                // Programmatic or title-bar close means the user did not select a result.
                _result = ShouldWindowCloseReturnCancel() ? TaskDialogResult.Cancel : TaskDialogResult.Close;
                Logger.Write(string.Format("Task dialog closed by window close action. Result set to {0}.", _result), LogLevel.Debug);
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Cancel is returned when the Cancel button is shown or any command link is shown;
        /// otherwise the close maps to Close.
        /// </summary>
        private bool ShouldWindowCloseReturnCancel()
        {
            if (CancelButton.Visibility == Visibility.Visible)
            {
                return true;
            }

            // Escape and title-bar close return Cancel whenever a single Cancel result is available.
            if (HasVisibleCommandLinks())
            {
                return true;
            }

            return false;
        }

    }
}
