/*
 * Implements the modal dialog behind the XAML layout: callers set text, details, icon, command
 * links and common buttons through properties and methods, then call Show or ShowDialog and read
 * back a TaskDialogResult. Every setter changes control visibility and then calls a chain of
 * Update methods, so the separators, the footer, the effective button set and the footer grid
 * layout are always recomputed from what is currently visible. Command links and common buttons
 * are coupled: any visible link reduces the footer to Cancel alone. The chosen result is stored in
 * _result by CloseWithResult, or by OnClosing when the window closes another way, and
 * ShowAsTaskDialog returns it after the modal loop ends.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Autodesk.Revit.UI;
using telretia.UI;
using telretia.UI.UserControls;

namespace telretia.Core
{
    /// <summary>
    /// Revit の TaskDialog 互換の独自ダイアログ
    /// </summary>
    public partial class telretiaDialog : Window
    {
        /// <summary>
        /// Set only in CloseWithResult and OnClosing; ShowAsTaskDialog returns it once the window
        /// has closed.
        /// </summary>
        TaskDialogResult _result;
        /// <summary>
        /// Key for the localized online help lookup in ConfigureOnlineHelpLink and the tag written
        /// to every log line.
        /// </summary>
        string _id = string.Empty;
        TaskDialogCommonButtons _commonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
        /// <summary>
        /// The requested buttons, not necessarily the ones shown: UpdateCommonButtonsVisibility
        /// replaces them with Cancel alone while any command link is visible, and restores them
        /// when none is.
        /// </summary>
        public TaskDialogCommonButtons CommonButtons
        {
            get => _commonButtons;
            set
            {
                _commonButtons = value;
                Logger.Write($"Common buttons set. Buttons: {_commonButtons}");
                UpdateCommonButtonsVisibility();
            }
        }
        public TaskDialogResult Result => _result;
        public string MainInstruction
        {
            get => MainInstructionTextBox.Text;
            set => SetDialogText(MainInstructionTextBox, value, nameof(MainInstruction));
        }
        public string MainContent
        {
            get => MainContentTextBox.Text;
            set => SetDialogText(MainContentTextBox, value, nameof(MainContent));
        }
        /// <summary>
        /// Only shows or hides the header line and shifts the content box down by the LabelTop
        /// margin; whether the details panel appears at all is decided by DetailsContent, so a
        /// header with no content is never seen.
        /// </summary>
        public string DetailsHeader
        {
            get => DetailsHeaderTextBlock.Text;
            set
            {
                DetailsHeaderTextBlock.Text = value ?? string.Empty;
                DetailsHeaderTextBlock.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
                DetailsContentTextBox.Margin = string.IsNullOrWhiteSpace(value) ? new Thickness(0) : (Thickness)FindResource("Layout.Margin.LabelTop");
            }
        }
        /// <summary>
        /// Collapses the whole details panel when the content is null or whitespace, then
        /// recomputes the separators because the main area may now be empty.
        /// </summary>
        public string DetailsContent
        {
            get => DetailsContentTextBox.Text;
            set
            {
                DetailsContentTextBox.Text = value ?? string.Empty;
                DetailsPanel.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
                UpdateContentSeparators();
                Logger.Write($"DetailsContent set. HasText: {!string.IsNullOrWhiteSpace(value)}");
            }
        }

        /// <summary>
        /// The order of setup matters. While CommonButtons is assigned, the XAML command link
        /// buttons are still visible by default, so the footer is first computed as Cancel only;
        /// ClearCommandLinks then hides the links and recomputes the footer as Ok and Cancel.
        /// ConfigureOnlineHelpLink and SetIcon run last because they re-evaluate the footer area
        /// and the separators using the states set before them.
        /// </summary>
        public telretiaDialog(string title, string id, TaskDialogIcon icon = TaskDialogIcon.TaskDialogIconNone)
        {
            InitializeComponent();
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);

            _id = id;
            Title = title;
            // Assigning empty strings collapses both text boxes through SetDialogText, so a dialog
            // that only has an icon or command links shows no blank rows.
            MainInstruction = string.Empty;
            MainContent = string.Empty;
            CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
            ClearCommandLinks();
            RegisterResultHandlers();
            ConfigureOnlineHelpLink();
            SetIcon(icon);
            Logger.Write($"Task dialog initialized. Title: {title}, Id: {id}, Icon: {icon}");
        }

        /// <summary>
        /// TaskDialog.Show 互換メソッド。
        /// ダイアログをモーダル表示し、Revit の TaskDialogResult を返す。
        /// </summary>
        public TaskDialogResult Show() => ShowAsTaskDialog();

        /// <summary>
        /// telretia から使われる TaskDialog.ShowDialog 互換メソッド。
        /// 内部実装は独自 XAML の telretiaDialog として表示し、Revit の TaskDialogResult を返す。
        /// </summary>
        public TaskDialogResult ShowDialog() => ShowAsTaskDialog();

        /// <summary>
        /// Revit の TaskDialog.AddCommandLink 互換メソッド。
        /// コマンドリンクは 4 件固定で表示し、メインコンテンツが空なら非表示にする。
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId commandLinkId, string mainContent)
        {
            // Passing null for the supporting text makes SetCommandLinkContent take its
            // single-line AccessText branch.
            AddCommandLink(commandLinkId, mainContent, null);
        }

        /// <summary>
        /// Revit の TaskDialog.AddCommandLink 互換メソッド（補足コンテンツ付き）。
        /// 補足コンテンツがある場合、メインコンテンツの下に小さく表示する。
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId commandLinkId, string mainContent, string supportingContent)
        {
            // Any id outside CommandLink1 to CommandLink4 maps to null and is rejected below
            // before anything changes.
            var commandLinkButton = GetCommandLinkButton(commandLinkId);
            if (commandLinkButton == null)
            {
                throw new ArgumentOutOfRangeException(nameof(commandLinkId), commandLinkId, "Unsupported command link id.");
            }

            // Blank main text hides the link and clears its content rather than throwing, so
            // calling this again with an empty string removes a link that was shown before.
            if (string.IsNullOrWhiteSpace(mainContent))
            {
                HideCommandLink(commandLinkButton);
                UpdateCommandLinksVisibility();
                Logger.Write($"Command link hidden because main content is empty. Id: {commandLinkId}", LogLevel.Warning);
                return;
            }

            // Making the button visible changes what HasVisibleCommandLinks returns, and the
            // following update call re-derives margins, the footer buttons and the separators from
            // that.
            SetCommandLinkContent(commandLinkButton, mainContent, supportingContent);
            commandLinkButton.Visibility = Visibility.Visible;
            UpdateCommandLinksVisibility();
            Logger.Write($"Command link configured. Id: {commandLinkId}, HasSupportingContent: {!string.IsNullOrWhiteSpace(supportingContent)}");
        }

        /// <summary>
        /// コマンドリンクの状態を初期化する。
        /// </summary>
        void ClearCommandLinks()
        {
            // Each link's content is reset as well as hidden, so no earlier text stays on a
            // collapsed button.
            HideCommandLink(CommandLink1);
            HideCommandLink(CommandLink2);
            HideCommandLink(CommandLink3);
            HideCommandLink(CommandLink4);
            UpdateCommandLinksVisibility();
            Logger.Write("Command links cleared.");
        }

        /// <summary>
        /// タスクダイアログをモーダル表示し、Revit TaskDialogResult を返す。
        /// 例外時は None を返す。
        /// </summary>
        TaskDialogResult ShowAsTaskDialog()
        {
            // base.ShowDialog is required to reach Window's modal loop; calling ShowDialog without
            // base would select this class's own ShowDialog and never return. Any exception thrown
            // while showing, such as showing an instance that is already closed, is logged and
            // becomes TaskDialogResult.None.
            try
            {
                Logger.Write($"Opening task dialog as modal window. Title: {Title}, Id: {_id}");
                base.ShowDialog();
                Logger.Write($"Task dialog closed. Result: {_result}");
                return _result;
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
                return TaskDialogResult.None;
            }
        }

        /// <summary>
        /// 言語リソースにhttp/httpsのURLがある場合、フッターにOnline Helpを表示する。
        /// </summary>
        void ConfigureOnlineHelpLink()
        {
            try
            {
                // The id doubles as a localization key. A lookup that returns the id itself, blank
                // text, a relative or unparsable URI, or a scheme other than http or https all
                // leave the link hidden.
                var helpLink = i18n.GetString(_id);
                Uri onlineHelpUri = null;
                var hasOnlineHelp =
                    !string.IsNullOrWhiteSpace(helpLink) &&
                    !string.Equals(helpLink, _id, StringComparison.Ordinal) &&
                    Uri.TryCreate(helpLink, UriKind.Absolute, out onlineHelpUri) &&
                    (onlineHelpUri.Scheme == Uri.UriSchemeHttp || onlineHelpUri.Scheme == Uri.UriSchemeHttps);

                OnlineHelpHyperlink.NavigateUri = hasOnlineHelp ? onlineHelpUri : null;
                OnlineHelpTextBlock.Visibility = hasOnlineHelp ? Visibility.Visible : Visibility.Collapsed;
                // Collapsed hyperlinks keep the fixed English caption; the localized caption is
                // fetched only when a link is shown.
                OnlineHelpRun.Text = hasOnlineHelp ? i18n.GetString("OnlineHelpCaption") : "Online Help";
                Logger.Write(hasOnlineHelp
                    ? $"Online help link enabled. Id: {_id}, Link: {onlineHelpUri.AbsoluteUri}"
                    : $"No online help link found. Id: {_id}");
                // Showing or hiding the help link can change whether the footer is needed at all
                // and how much width is left for buttons, so the footer is refreshed here.
                UpdateCommonButtonsAreaVisibility();
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
                // On failure the help link is hidden and its target cleared, so a broken lookup
                // never leaves a clickable link behind.
                OnlineHelpHyperlink.NavigateUri = null;
                OnlineHelpTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// TaskDialogIcon に対応する画像をアイコンに設定する。
        /// </summary>
        void SetIcon(TaskDialogIcon icon)
        {
            try
            {
                // A null image from the cache means no icon, which collapses the icon column so
                // the text starts at the left margin.
                var systemIcon = TaskDialogIconCache.GetIcon(icon);
                if (systemIcon == null)
                {
                    IconImage.Source = null;
                    IconGrid.Visibility = Visibility.Collapsed;
                    Logger.Write($"Task dialog icon hidden. Icon: {icon}");
                    return;
                }

                IconImage.Source = systemIcon;
                IconGrid.Visibility = Visibility.Visible;
                Logger.Write($"Task dialog icon set. Icon: {icon}");
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
                IconImage.Source = null;
                IconGrid.Visibility = Visibility.Collapsed;
            }
            finally
            {
                // Runs on every path, including after an exception, because the icon alone can
                // decide whether the main area and its separators are visible.
                UpdateContentSeparators();
            }
        }

        /// <summary>
        /// Online Help のリンク先を既定のブラウザで開く。
        /// </summary>
        void OnlineHelp_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Logger.Write($"Opening online help: {e.Uri.AbsoluteUri}");
                // UseShellExecute must be true for the URL to be handed to the default browser;
                // without it .NET tries to run the URL as an executable.
                var startInfo = new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                // Marked handled only after the browser launch succeeds; on failure the exception
                // is logged and the dialog stays open.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
            }
        }

        /// <summary>
        /// TaskDialogCommonButtons に応じて表示する共通ボタンを選択する。
        /// コマンドリンクがある場合は Cancel のみ表示する。
        /// </summary>
        void UpdateCommonButtonsVisibility()
        {
            var hasCommandLinks = HasVisibleCommandLinks();
            // Command links take over the role of the affirmative buttons, so Cancel is the only
            // footer button kept while any link is visible, whatever CommonButtons holds.
            var commonbuttons = hasCommandLinks ? TaskDialogCommonButtons.Cancel : CommonButtons;
            OkButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.Ok) ? Visibility.Visible : Visibility.Collapsed;
            YesButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.Yes) ? Visibility.Visible : Visibility.Collapsed;
            NoButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.No) ? Visibility.Visible : Visibility.Collapsed;
            RetryButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.Retry) ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.Cancel) ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = HasCommonButton(commonbuttons, TaskDialogCommonButtons.Close) ? Visibility.Visible : Visibility.Collapsed;
            UpdateCommonButtonsAreaVisibility();
            Logger.Write($"Common buttons visibility updated. HasCommandLinks: {hasCommandLinks}, EffectiveButtons: {commonbuttons}");
        }

        /// <summary>
        /// 指定した共通ボタンが含まれているか判定する。
        /// </summary>
        bool HasCommonButton(TaskDialogCommonButtons buttons, TaskDialogCommonButtons button)
        {
            // Tests every bit of button against the mask; for example Ok|Cancel with Cancel gives
            // Cancel == Cancel, so it is true, while Ok|Cancel with Yes gives no match and is
            // false.
            return (buttons & button) == button;
        }

        /// <summary>
        /// 表示中のコマンドリンクがあるか判定する。
        /// </summary>
        bool HasVisibleCommandLinks()
        {
            // Reads the buttons' current visibility, so the result is correct only after
            // AddCommandLink, HideCommandLink or ClearCommandLinks has set it.
            return CommandLink1.Visibility == Visibility.Visible
                || CommandLink2.Visibility == Visibility.Visible
                || CommandLink3.Visibility == Visibility.Visible
                || CommandLink4.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// フッター領域（共通ボタン、Online Help）の表示を更新する。
        /// </summary>
        void UpdateCommonButtonsAreaVisibility()
        {
            var hasCommonButtons =
                OkButton.Visibility == Visibility.Visible ||
                YesButton.Visibility == Visibility.Visible ||
                NoButton.Visibility == Visibility.Visible ||
                RetryButton.Visibility == Visibility.Visible ||
                CancelButton.Visibility == Visibility.Visible ||
                CloseButton.Visibility == Visibility.Visible;
            var hasOnlineHelp = OnlineHelpTextBlock.Visibility == Visibility.Visible;
            // The footer band, including its separator line, collapses only when there are neither
            // buttons nor a help link.
            CommonButtonsGrid.Visibility = hasCommonButtons || hasOnlineHelp ? Visibility.Visible : Visibility.Collapsed;
            UpdateCommonButtonsLayout();
        }

        /// <summary>
        /// フッター幅の変更に合わせて共通ボタンを再配置する。
        /// </summary>
        void FooterContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height changes are ignored because the column count depends only on the available
            // width.
            if (e.WidthChanged)
            {
                UpdateCommonButtonsLayout();
            }
        }

        /// <summary>
        /// フッター幅と共通ボタンの希望サイズに合わせて、同じ列幅の列数を再計算する。
        /// Online Helpを含めて横幅に収まる場合は右寄せ、収まらない場合はOnline Helpを下段に分ける。
        /// </summary>
        void UpdateCommonButtonsLayout()
        {
            // Only visible buttons take part, so the grid cells are rebuilt from scratch on every
            // call.
            var visibleButtons = CommonButtonsPanel.Children
                .OfType<Button>()
                .Where(button => button.Visibility == Visibility.Visible)
                .ToArray();
            var gapWidth = (double)FindResource("Layout.Gap.Related");
            // ActualWidth is 0 before the first layout pass, so the 360 minimum width of the
            // content grid is used as an estimate until real measurements exist.
            var availableWidth = FooterContentGrid.ActualWidth > 0
                ? FooterContentGrid.ActualWidth
                : DialogContentGrid.MinWidth;
            CommonButtonsPanel.ColumnDefinitions.Clear();
            CommonButtonsPanel.RowDefinitions.Clear();

            var maxButtonWidth = 0d;
            foreach (var button in visibleButtons)
            {
                // Measuring with infinite space yields each button's natural width; every column
                // then uses the widest one so all buttons have equal width.
                button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                maxButtonWidth = Math.Max(maxButtonWidth, button.DesiredSize.Width);
            }

            var hasOnlineHelp = OnlineHelpTextBlock.Visibility == Visibility.Visible;
            // The margin is reset before measuring so the gap added on an earlier pass is not
            // counted in the help link's width.
            OnlineHelpTextBlock.Margin = new Thickness(0);
            OnlineHelpTextBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var onlineHelpWidth = hasOnlineHelp ? OnlineHelpTextBlock.DesiredSize.Width : 0;
            // The help link moves to a second row when n equal buttons plus one gap each plus the
            // link exceed the width. For example, two 80-wide buttons with an 8 gap and a 70-wide
            // link need 160 + 16 + 70 = 246, which fits in 360, so the link stays inline.
            var hasRequiredHelpRow = hasOnlineHelp &&
                visibleButtons.Length > 0 &&
                maxButtonWidth * visibleButtons.Length
                + gapWidth * visibleButtons.Length
                + onlineHelpWidth > availableWidth;

            // When the help link has its own row, the buttons span both columns and get the full
            // width; otherwise they stay in the right-hand Auto column beside the link.
            Grid.SetColumn(CommonButtonsPanel, hasRequiredHelpRow ? 0 : 1);
            Grid.SetColumnSpan(CommonButtonsPanel, hasRequiredHelpRow ? 2 : 1);
            Grid.SetRow(OnlineHelpTextBlock, hasRequiredHelpRow ? 1 : 0);
            OnlineHelpTextBlock.Margin = hasRequiredHelpRow
                ? (Thickness)FindResource("Layout.Margin.RelatedTop")
                : new Thickness(0, 0, visibleButtons.Length > 0 ? gapWidth : 0, 0);

            // With no buttons, only the help link placement above is needed and no button grid is
            // built.
            if (visibleButtons.Length == 0)
            {
                return;
            }

            // Space the inline link takes, including its gap, is subtracted so the buttons are
            // laid out in what remains.
            var inlineHelpReserveWidth = hasOnlineHelp && !hasRequiredHelpRow ? onlineHelpWidth + gapWidth : 0;
            var buttonRowWidth = availableWidth - inlineHelpReserveWidth;
            // Clamping the column width to the row width keeps a single button that is wider than
            // the footer from overflowing.
            maxButtonWidth = Math.Min(maxButtonWidth, buttonRowWidth);
            // Columns are as many as fit: n columns of width w with n-1 gaps of g fit when n(w+g)
            // <= width+g. For example, five 100-wide buttons in 360 with gap 8 give floor(368/108)
            // = 3 columns and two rows; the result is capped at the button count and is never
            // below 1.
            var maxColumns = Math.Max(
                1,
                Math.Min(
                    visibleButtons.Length,
                    (int)Math.Floor((buttonRowWidth + gapWidth) / (maxButtonWidth + gapWidth))));
            // Ceiling division: 5 buttons in 3 columns gives (5+2)/3 = 2 rows.
            var rowCount = (visibleButtons.Length + maxColumns - 1) / maxColumns;

            for (var column = 0; column < maxColumns; column++)
            {
                if (column > 0)
                {
                    // Gaps are separate fixed-width columns placed between button columns, so
                    // button columns sit at even indexes 0, 2, 4 and so on.
                    CommonButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapWidth) });
                }

                CommonButtonsPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(maxButtonWidth) });
            }

            for (var row = 0; row < rowCount; row++)
            {
                if (row > 0)
                {
                    // Gap rows are interleaved the same way, which is why buttons are placed at
                    // row index row * 2.
                    CommonButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(gapWidth) });
                }

                CommonButtonsPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (var index = 0; index < visibleButtons.Length; index++)
            {
                var row = index / maxColumns;
                // A short last row is pushed to the right. In the five-button, three-column
                // example, row 1 holds two buttons, so index 3 goes to column (3-2+0)*2 = 2 and
                // index 4 to column (3-2+1)*2 = 4, under the last two buttons of row 0.
                var rowColumnCount = Math.Min(maxColumns, visibleButtons.Length - row * maxColumns);
                Grid.SetRow(visibleButtons[index], row * 2);
                Grid.SetColumn(visibleButtons[index], (maxColumns - rowColumnCount + index % maxColumns) * 2);
            }
        }

        /// <summary>
        /// 各共通ボタンの結果を登録する。
        /// </summary>
        void RegisterResultHandlers()
        {
            // Every button closes through CloseWithResult, so _result is set before OnClosing runs
            // and the fallback there is skipped.
            OkButton.Click += (_, _) => CloseWithResult(TaskDialogResult.Ok);
            YesButton.Click += (_, _) => CloseWithResult(TaskDialogResult.Yes);
            NoButton.Click += (_, _) => CloseWithResult(TaskDialogResult.No);
            RetryButton.Click += (_, _) => CloseWithResult(TaskDialogResult.Retry);
            CancelButton.Click += (_, _) => CloseWithResult(TaskDialogResult.Cancel);
            CloseButton.Click += (_, _) => CloseWithResult(TaskDialogResult.Close);
            CommandLink1.Click += (_, _) => CloseWithResult(TaskDialogResult.CommandLink1);
            CommandLink2.Click += (_, _) => CloseWithResult(TaskDialogResult.CommandLink2);
            CommandLink3.Click += (_, _) => CloseWithResult(TaskDialogResult.CommandLink3);
            CommandLink4.Click += (_, _) => CloseWithResult(TaskDialogResult.CommandLink4);
        }

        /// <summary>
        /// 本文相当コンテンツを読み取り専用テキストボックスに設定する。空の本文はコンテンツエリアの黒線を消すために非表示にする。
        /// </summary>
        void SetDialogText(TextBox textBox, string value, string propertyName)
        {
            // Null is stored as an empty string, so the getters never return null after a set.
            var text = value ?? string.Empty;
            textBox.Text = text;
            // Whitespace-only text counts as empty and collapses the box, so it adds neither a
            // blank line nor separators.
            textBox.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            UpdateContentSeparators();
            Logger.Write($"{propertyName} set. HasText: {!string.IsNullOrWhiteSpace(text)}");
        }

        /// <summary>
        /// CommandLink の ID からボタンを取得する。
        /// </summary>
        Button GetCommandLinkButton(TaskDialogCommandLinkId commandLinkId)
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

        /// <summary>
        /// コマンドリンクボタンのメインコンテンツ（大）と補足コンテンツ（小）を設定する。
        /// </summary>
        void SetCommandLinkContent(Button button, string mainContent, string supportingContent)
        {
            if (string.IsNullOrWhiteSpace(supportingContent))
            {
                // AccessText turns an underscore in the text into an access key for the button;
                // the two-line layout below uses plain TextBlocks, so underscores there are shown
                // as typed.
                button.Content = new AccessText { Text = mainContent, TextWrapping = TextWrapping.Wrap };
                return;
            }

            // 補足コンテンツがある場合、縦並びのパネルを coding で生成して配置する。
            var panel = new StackPanel { Orientation = Orientation.Vertical };
            var mainTextBlock = new TextBlock { Text = mainContent, TextWrapping = TextWrapping.Wrap };
            // The supporting line is smaller, partly transparent and indented by the LabelTop
            // margin, so it reads as secondary to the main text.
            var supportingTextBlock = new TextBlock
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

        /// <summary>
        /// コマンドリンクボタンを非表示にする。
        /// </summary>
        void HideCommandLink(Button button)
        {
            button.Content = string.Empty;
            button.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 表示中のコマンドリンクが1つでもあるかをコマンドリンクコンテンツの表示状態に反映する。
        /// メインコンテンツの設定タイミングに依存しない。
        /// </summary>
        void UpdateCommandLinksVisibility()
        {
            var hasCommandLinks = HasVisibleCommandLinks();
            var isFirstVisibleCommandLink = true;

            foreach (var commandLinkButton in new[] { CommandLink1, CommandLink2, CommandLink3, CommandLink4 })
            {
                if (commandLinkButton.Visibility == Visibility.Visible)
                {
                    // Only visible links are counted, so the first shown link has no top margin
                    // even when CommandLink1 itself is hidden, and each later link is offset by 8.
                    commandLinkButton.Margin = isFirstVisibleCommandLink
                        ? new Thickness(0)
                        : (Thickness)FindResource("Layout.Margin.RelatedTop");
                    isFirstVisibleCommandLink = false;
                }
            }

            CommandLinksGrid.Visibility = hasCommandLinks ? Visibility.Visible : Visibility.Collapsed;
            // Changes to the links always change the footer as well, because links force Cancel
            // only; this call is what restores the full button set once the last link is hidden.
            UpdateCommonButtonsVisibility();
            Logger.Write($"Command links visibility updated. HasCommandLinks: {hasCommandLinks}");
            UpdateContentSeparators();
        }

        /// <summary>
        /// コンテンツエリアの各コンテンツ間に分離線が必要か判定する。
        /// </summary>
        void UpdateContentSeparators()
        {
            // The icon alone is enough to keep the main area visible, so a dialog with an icon but
            // no text still shows the padded icon row.
            var hasMainContent =
                MainInstructionTextBox.Visibility == Visibility.Visible ||
                MainContentTextBox.Visibility == Visibility.Visible ||
                DetailsPanel.Visibility == Visibility.Visible ||
                IconGrid.Visibility == Visibility.Visible;
            MainAreaGrid.Visibility = hasMainContent ? Visibility.Visible : Visibility.Collapsed;
            // The details get the larger section gap only when some text sits above them; with
            // only an icon they start at the top.
            DetailsPanel.Margin = MainInstructionTextBox.Visibility == Visibility.Visible || MainContentTextBox.Visibility == Visibility.Visible
                ? (Thickness)FindResource("Layout.Margin.SectionTop")
                : new Thickness(0);

            // The line above the command links appears only when the main area is shown above it;
            // the footer line appears when either the main area or a command link is above it.
            CommandLinksSeparator.Visibility = hasMainContent ? Visibility.Visible : Visibility.Collapsed;
            CommonButtonsSeparator.Visibility = hasMainContent || HasVisibleCommandLinks() ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 呼び出し元のResultへ値を戻してダイアログを閉じる。
        /// </summary>
        void CloseWithResult(TaskDialogResult result)
        {
            // The result is stored before Close so that OnClosing sees it is set and keeps it.
            _result = result;
            Logger.Write($"Task dialog result selected: {_result}");
            Close();
        }

        /// <summary>
        /// 閉じる前に結果が未設定であれば、表示中のボタンに応じて Cancel または Close を結果にする。
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Reached when the window closes without CloseWithResult. Cancel is chosen when a
            // cancel path is on screen, otherwise Close; a result that was already set is never
            // overwritten.
            if (_result == TaskDialogResult.None)
            {
                _result = ShouldWindowCloseReturnCancel() ? TaskDialogResult.Cancel : TaskDialogResult.Close;
                Logger.Write($"Task dialog closed by window close action. Result set to {_result}.");
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// OS の閉じるボタン等で Window が閉じられた場合の Result を判定する。
        /// Cancel ボタン表示、またはコマンドリンク表示がなければ Close にする。
        /// </summary>
        bool ShouldWindowCloseReturnCancel()
        {
            // A visible Cancel button or any visible command link makes an unassigned close return
            // Cancel; a footer with only OK, Yes, No, Retry or Close makes it return Close.
            if (CancelButton.Visibility == Visibility.Visible)
            {
                return true;
            }

            if (HasVisibleCommandLinks())
            {
                return true;
            }

            return false;
        }
    }
}
