/*
 * Drives the chat window. It loads saved sessions into the history list, renders the selected
 * session's messages as bubbles, and sends the composer text either to the configured endpoint
 * through one shared client or to a local simulation file. A question is stored as a pending user
 * message before anything is sent, so a failed or cancelled request leaves it in place for a
 * retry. Only a successful reply clears the pending flag and appends the assistant answer. The
 * flags _busy, _unsaved and _historyConflict gate every action; UpdateControls and SetStatus read
 * them, and a conflict, once seen, is never cleared while the window lives.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Newtonsoft.Json;
using telretia.Core;
using telretia.UI;

namespace telretia.Modules.Chat.Windows
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// One client serves every request from this window and is disposed only in OnClosed.
        /// </summary>
        readonly ChatClient _client = new ChatClient(null);
        readonly string _journalPath;
        /// <summary>
        /// Items source of HistoryList; new chats are inserted at index 0, so the newest appears
        /// first.
        /// </summary>
        readonly ObservableCollection<ChatSession> _sessions = new ObservableCollection<ChatSession>();
        ChatSession _session;
        /// <summary>
        /// Non-null only while a send is running; Stop_Click cancels it and OnClosed cancels it
        /// too.
        /// </summary>
        CancellationTokenSource _request;
        /// <summary>
        /// _unsaved marks a reply added in memory whose save has not yet succeeded;
        /// _historyConflict is set only by a SessionConflictException and then blocks saving,
        /// sending and navigation.
        /// </summary>
        bool _busy, _closed, _unsaved, _historyConflict;

        public ChatWindow() : this(null) { }

        public ChatWindow(string journalPath)
        {
            // Throwing before InitializeComponent means no window is built when the check fails,
            // so callers must expect OperationCanceledException.
            if (!ChatRevitContext.UpdateLicenseState()) throw new OperationCanceledException();

            _journalPath = journalPath;
            InitializeComponent();
            // The shared styles are merged before any FindResource call, which throws when a key
            // cannot be found. The pack URI is built from this assembly's own name.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/" + typeof(ChatWindow).Assembly.GetName().Name +
                                 ";component/UI/Styles/DefaultStyles.xaml", UriKind.Relative)
            });
            StaticWindowHelpers.SetRevitAsOwner(this);
            HistoryList.ItemsSource = _sessions;

            // A thrown load counts as a recovered history too, so both cases end with the same
            // failure status.
            bool historyRecovered = false;
            try
            {
                foreach (ChatSession session in ChatStorage.LoadSessions(out historyRecovered)) _sessions.Add(session);
            }
            catch (Exception ex)
            {
                historyRecovered = true;
                ReportFailure("load chat history", "Chat_HistoryLoadFailed", ex);
            }

            // Both branches change the selection, which raises History_SelectionChanged; that
            // handler sets _session and renders.
            if (_sessions.Count == 0) NewChat();
            else HistoryList.SelectedIndex = 0;
            // Runs after the selection because History_SelectionChanged overwrites the status
            // text.
            if (historyRecovered) SetStatus("Chat_HistoryLoadFailed", true);
            Closed += OnClosed;
            // Unsubscribed in OnClosed so the static event stops holding this window.
            ChatRevitContext.LicenseUnavailable += Close;
        }

        /// <summary>
        /// Only the last message can count as pending: for [user, assistant, user(pending)] the
        /// last one is returned, and if the last is an assistant reply the result is null.
        /// </summary>
        ChatMessage PendingMessage =>
            _session?.Messages.LastOrDefault() is ChatMessage message && message.IsPending ? message : null;

        /// <summary>
        /// The credentials are loaded only to prove the settings can be read; if they cannot, no
        /// chat is created. An existing empty chat is reselected instead of adding a second empty
        /// one.
        /// </summary>
        void NewChat()
        {
            if (!SaveUnsavedSession()) return;
            try { ChatStorage.LoadCredentials(); }
            catch (Exception ex) { ReportFailure("load connection settings", "Chat_LoadCredentialsFailed", ex, true); return; }

            ChatSession empty = _sessions.FirstOrDefault(item => item.Messages.Count == 0);
            if (empty == null) _sessions.Insert(0, empty = new ChatSession());
            HistoryList.SelectedItem = empty;
            MessageInput.Focus();
        }

        void New_Click(object sender, RoutedEventArgs e) { if (!_busy) NewChat(); }

        void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Marks the click as handled so it does not bubble past the row's button.
            e.Handled = true;
            if (_busy || !((sender as FrameworkElement)?.DataContext is ChatSession session)) return;
            // Deleting another chat first saves the selected one; if that save fails, nothing is
            // deleted.
            if (!ReferenceEquals(session, _session) && !SaveUnsavedSession()) return;

            try { ChatStorage.DeleteSession(session); }
            catch (Exception ex) { ReportFailure("delete chat history", "Chat_DeleteFailed", ex); return; }
            Logger.Write("Chat history deleted. Session: '" + session.SessionId + "'.", LogLevel.Info);

            // _session and _unsaved are cleared before Remove, so the selection change caused by
            // removal finds nothing to save for the deleted chat.
            bool selected = ReferenceEquals(session, _session);
            if (selected) { _unsaved = false; _session = null; }
            _sessions.Remove(session);
            if (!selected) return;
            if (_sessions.Count > 0) HistoryList.SelectedIndex = 0;
            else NewChat();
            // NewChat can return without selecting anything, and a conflict makes the selection
            // handler refuse; in both cases the panel is cleared by hand and Send stays disabled.
            if (_session == null)
            {
                MessagesPanel.Children.Clear();
                MessageInput.Clear();
                UpdateControls();
            }
        }

        void History_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes during a request are ignored; a failed save puts the selection
            // back on the current chat.
            if (_busy || !(HistoryList.SelectedItem is ChatSession session)) return;
            if (!SaveUnsavedSession()) { HistoryList.SelectedItem = _session; return; }

            _session = session;
            // Restores a pending question into the composer so a retry sends exactly what was
            // stored.
            MessageInput.Text = PendingMessage?.Content ?? string.Empty;
            SetStatus(PendingMessage == null ? null : "Chat_Unsent");
            RenderMessages();
            UpdateControls();
        }

        void Connection_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var settings = new ChatSettingsWindow { Owner = this };
            // New connection settings invalidate a pending message's prepared request, so the
            // retry rebuilds it.
            if (settings.ShowDialog() == true && PendingMessage is ChatMessage pending)
            {
                pending.PreparedContent = null;
                pending.PreparedContext = null;
            }
        }
        void Send_Click(object sender, RoutedEventArgs e) => StartSend();
        void Message_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift+Enter is not handled here, so the TextBox inserts a new line.
            if (e.Key != Key.Return || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            StartSend();
        }
        /// <summary>
        /// SendButton is null until InitializeComponent has created it.
        /// </summary>
        void Message_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (SendButton != null) UpdateControls(); }
        void Stop_Click(object sender, RoutedEventArgs e) => _request?.Cancel();

        void StartSend()
        {
            // A disabled context closes the window instead of sending.
            if (!ChatRevitContext.IsEnabled)
            {
                Close();
                return;
            }
            if (_busy || _closed || _historyConflict || _session == null || string.IsNullOrWhiteSpace(MessageInput.Text)) return;
            // The send task is handed to TelretiaRuntime.Track rather than awaited, so the handler
            // returns at once.
            TelretiaRuntime.Track(SendAsync());
        }

        async Task SendAsync()
        {
            using (IDisposable operation = TelretiaRuntime.EnterOperation())
            {
                // A null operation handle ends the send without any status message.
                if (operation == null) return;

                // Re-checked after entering the operation, since the state can change between
                // StartSend and here.
                if (!ChatRevitContext.IsEnabled)
                {
                    Close();
                    return;
                }

                ChatCredentials credentials;
                try { credentials = ChatStorage.LoadCredentials(); }
                catch (Exception ex) { ReportFailure("load connection settings", "Chat_LoadCredentialsFailed", ex, true); return; }

                if (!SaveUnsavedSession()) return;
                ChatMessage pending = PendingMessage;
                // On a retry the stored pending message is reused and the composer text is
                // ignored; the composer is read-only while a message is pending.
                bool retry = pending != null;
                if (!retry)
                {
                    pending = new ChatMessage { Role = "user", Content = MessageInput.Text.Trim(), IsPending = true };
                    _session.Messages.Add(pending);
                    if (string.IsNullOrWhiteSpace(_session.Title))
                    {
                        // Line breaks become spaces and the title is cut at 60 characters: a
                        // 75-character question gives its first 60 characters plus "…", while 60
                        // or fewer are kept whole.
                        string title = pending.Content.Replace('\r', ' ').Replace('\n', ' ');
                        _session.Title = title.Length > 60 ? title.Substring(0, 60) + "…" : title;
                    }
                }
                // The pending message is stored before the request; if that save fails, a new
                // message is also removed from memory, so the two stay in step.
                try { ChatStorage.SaveSession(_session); }
                catch (Exception ex) { if (!retry) _session.Messages.Remove(pending); ReportFailure("save pending message", "Chat_SaveFailed", ex); return; }

                _busy = true;
                // Linked, so either Stop or runtime-wide cancellation ends the request.
                _request = CancellationTokenSource.CreateLinkedTokenSource(TelretiaRuntime.Cancellation);
                MessageInput.Text = pending.Content;
                RenderMessages(); UpdateControls(); SetStatus("Chat_Waiting");
                Logger.Write(string.Format("Chat request started. Session: '{0}'. Retry: {1}. Simulation: {2}.",
                    _session.SessionId, retry, credentials.IsSimulation), LogLevel.Info);

                try
                {
                    // Preparation runs only when nothing is cached, so a retry after a network
                    // failure reuses the prepared text and state without a new snapshot.
                    if (pending.PreparedContent == null)
                    {
                        try
                        {
                            ChatLiveSnapshot live = await ChatRevitContext.RequestAsync(_request.Token);
                            await Task.Run(() =>
                            {
                                string prepared = ChatContext.PrepareWithLiveContext(
                                    pending.Content, credentials, _journalPath, _session.Context,
                                    live, out ChatContextState state, _request.Token);
                                // The new context state is held on the message, not the session,
                                // until a reply arrives, so a failed request never advances
                                // _session.Context.
                                pending.PreparedContext = state;
                                pending.PreparedContent = prepared;
                            }, _request.Token);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { ReportFailure("prepare request context", "Chat_ContextFailed", ex); return; }
                    }
                    // Checked again after each await, because the context can become disabled
                    // while waiting.
                    if (!ChatRevitContext.IsEnabled) throw new OperationCanceledException();

                    string reply;
                    if (credentials.IsSimulation)
                    {
                        try
                        {
                            _request.Token.ThrowIfCancellationRequested();
                            // The simulation writes the prepared request to a file and answers
                            // with a translated text that names the path. The exception filter
                            // lets cancellation reach the cancel handler.
                            string path = await Task.Run(() => ChatStorage.AppendSimulation(_session.SessionId, pending.PreparedContent));
                            reply = telretia.Core.StringTranslationExtensions.Translate("Chat_SimulationReply", path);
                        }
                        catch (Exception ex) when (!_request.IsCancellationRequested) { ReportFailure("write simulation request", "Chat_SimulationFailed", ex); return; }
                    }
                    else
                    {
                        reply = await _client.SendAsync(credentials, pending.PreparedContent, _session.SessionId, _request.Token);
                        // A reply that arrives after Stop is discarded.
                        _request.Token.ThrowIfCancellationRequested();
                    }
                    if (!ChatRevitContext.IsEnabled) throw new OperationCanceledException();

                    // Commit order: clear the pending flag, advance the session context, drop the
                    // cached preparation, append the reply. _unsaved is set before saving, so a
                    // failed save is retried by later calls from selection, new chat and close,
                    // and the status is cleared only if the save succeeded.
                    pending.IsPending = false;
                    _session.Context = pending.PreparedContext;
                    pending.PreparedContent = null;
                    pending.PreparedContext = null;
                    _session.Messages.Add(new ChatMessage { Role = "assistant", Content = reply });
                    _unsaved = true;
                    SaveUnsavedSession();
                    MessageInput.Clear();
                    if (!_unsaved) SetStatus(null);
                    Logger.Write(string.Format("Chat response received. Session: '{0}'. History saved: {1}.",
                        _session.SessionId, !_unsaved), _unsaved ? LogLevel.Warning : LogLevel.Info);
                    RenderMessages();
                }
                catch (ChatHttpException ex)
                {
                    Logger.Write(string.Format("Chat request failed. Session: '{0}'. HTTP: {1}.",
                        _session.SessionId, ex.StatusCode), LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    SetStatus("Chat_HttpFailed", true, ex.StatusCode.ToString());
                }
                catch (OperationCanceledException)
                {
                    // Cancellation that was not requested here while the context is still enabled
                    // is reported as a timeout.
                    bool cancelled = _request.IsCancellationRequested || !ChatRevitContext.IsEnabled;
                    Logger.Write("Chat request " + (cancelled ? "cancelled" : "timed out")
                        + ". Session: '" + _session.SessionId + "'.", cancelled ? LogLevel.Info : LogLevel.Warning);
                    // Closing the window cancels the request; no status is set on a closed window.
                    if (!_closed) SetStatus(cancelled ? "Chat_Cancelled" : "Chat_Timeout", true);
                }
                catch (InvalidDataException ex) { ReportFailure("read endpoint response", "Chat_ResponseInvalid", ex); }
                catch (HttpRequestException ex) { ReportFailure("send endpoint request", "Chat_RequestFailed", ex); }
                catch (Exception ex) { ReportFailure("complete request", "Chat_RequestFailed", ex); }
                finally
                {
                    // The finally block also runs for the early returns in the inner catch blocks,
                    // so the busy state is always reset. Items.Refresh rebinds the list so a newly
                    // set title appears.
                    _request.Dispose(); _request = null; _busy = false;
                    if (!_closed)
                    {
                        HistoryList.Items.Refresh(); UpdateControls(); MessageInput.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when there is nothing to save; a conflict or a failed save returns false,
        /// callers then abort, and _unsaved stays true.
        /// </summary>
        bool SaveUnsavedSession()
        {
            if (_historyConflict) return false;
            if (!_unsaved || _session == null) return true;
            try { ChatStorage.SaveSession(_session); _unsaved = false; return true; }
            catch (Exception ex) { ReportFailure("save chat history", "Chat_SaveFailed", ex); return false; }
        }

        void ReportFailure(string operation, string statusKey, Exception exception, bool containsCredentials = false)
        {
            // A conflict is logged as a warning and locks the window for good; other failures are
            // logged as errors.
            if (exception is ChatStorage.SessionConflictException) _historyConflict = true;
            LogLevel level = exception is ChatStorage.SessionConflictException
                ? LogLevel.Warning : LogLevel.Error;
            Logger.Write("Chat operation failed: " + operation + ". Session: '"
                + (_session?.SessionId ?? "<none>") + "'.", level);
            // For credential-related and JSON errors only the type and HRESULT are logged: an
            // HResult of -2146233079 is written as 0x80131509.
            if (containsCredentials || exception is JsonException)
                Logger.Write(string.Format("Exception: {0}; HRESULT: 0x{1:X8}. Sensitive exception contents omitted.",
                    exception.GetType().FullName, exception.HResult), level);
            else Logger.Write(exception, level);
            SetStatus(statusKey, true);
            // Refreshes the controls at once so the lock applies without waiting for another
            // event.
            if (_historyConflict) UpdateControls();
        }

        void UpdateControls()
        {
            if (SendButton == null || _closed) return;
            bool pending = PendingMessage != null;
            // A pending message turns Send into Retry; the button stays enabled because the
            // composer still holds the pending text.
            SendButton.Content = telretia.Core.StringTranslationExtensions.Translate(pending ? "Chat_Retry" : "Chat_Send");
            SendButton.IsEnabled = !_busy && !_historyConflict && _session != null
                && !string.IsNullOrWhiteSpace(MessageInput.Text);
            MessageInput.IsReadOnly = _busy || pending || _historyConflict;
            // Chained assignment gives all three buttons the same enabled state.
            NewButton.IsEnabled = HistoryList.IsEnabled = ConnectionButton.IsEnabled = !_busy && !_historyConflict;
            StopButton.Visibility = WaitingProgress.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds the whole panel on each call and needs a non-null _session.
        /// </summary>
        void RenderMessages()
        {
            MessagesPanel.Children.Clear();
            if (_session.Messages.Count == 0)
            {
                MessagesPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = telretia.Core.StringTranslationExtensions.Translate("Chat_Empty"),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (System.Windows.Media.Brush)FindResource("Text.Muted"),
                    Margin = (Thickness)FindResource("Layout.Padding.Content")
                });
                return;
            }

            var markdown = new ChatMarkdown(this, 14);

            foreach (ChatMessage message in _session.Messages)
            {
                var container = new System.Windows.Controls.StackPanel();
                container.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = telretia.Core.StringTranslationExtensions.Translate(message.Role == "user" ? "Chat_You" : "Chat_Assistant"),
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (System.Windows.Media.Brush)FindResource("Text.Muted"),
                    Margin = (Thickness)FindResource("Layout.Margin.RelatedBottom")
                });

                // The first block's top margin and the last block's bottom margin are set to zero,
                // so the bubble padding alone sets the spacing.
                FlowDocument document = markdown.CreateDocument(message.Content, message.Role == "assistant");
                Block first = document.Blocks.FirstBlock;
                if (first != null) first.Margin = new Thickness(first.Margin.Left, 0, first.Margin.Right, first.Margin.Bottom);
                Block last = document.Blocks.LastBlock;
                if (last != null) last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
                var content = new System.Windows.Controls.RichTextBox
                {
                    Style = (Style)FindResource("ConsoleRichTextBoxStyle"), IsReadOnly = true,
                    IsDocumentEnabled = true, Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0), Padding = new Thickness(0),
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    Document = document
                };
                container.Children.Add(content);

                var bubble = new System.Windows.Controls.Border
                {
                    Background = (System.Windows.Media.Brush)FindResource(message.Role == "user" ? "Surface.Panel.Light" : "Surface.Card"),
                    CornerRadius = (CornerRadius)FindResource("Radius.Large"),
                    Padding = (Thickness)FindResource("Layout.Padding.Content"),
                    Margin = new Thickness(message.Role == "user" ? ((Thickness)FindResource("Layout.Padding.Content")).Left : 0,
                        MessagesPanel.Children.Count > 0 ? ((Thickness)FindResource("Layout.Padding.Content")).Top : 0, 0, 0),
                    Child = container
                };
                MessagesPanel.Children.Add(bubble);
            }

            // Scrolling is queued on the dispatcher so the new bubbles are laid out first.
            Dispatcher.InvokeAsync(() => { if (!_closed) ConversationScroll.ScrollToEnd(); });
        }

        void SetStatus(string key, bool error = false, params object[] args)
        {
            // A conflict overrides every requested status, including a null key that would
            // otherwise clear the text.
            if (_historyConflict) { key = "Chat_HistoryConflict"; error = true; args = new object[0]; }
            if (_closed) return;
            StatusText.Text = key == null ? string.Empty : args.Length == 0
                ? telretia.Core.StringTranslationExtensions.Translate(key) : telretia.Core.StringTranslationExtensions.Translate(key, args);
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(error ? "Status.Error.Border" : "Text.Muted");
        }

        void OnClosed(object sender, EventArgs e)
        {
            ChatRevitContext.LicenseUnavailable -= Close;
            // Saving happens before _closed is set; setting _closed before cancelling makes the
            // cancelled SendAsync skip status and UI updates.
            SaveUnsavedSession();
            _closed = true;
            _request?.Cancel();
            _client.Dispose();
        }
    }
}
