/*
 * Runs a chat over stored sessions: each send stores the user text as a pending message, builds
 * model context once, then asks either the HTTP endpoint or a simulation log for a reply. The user
 * message is saved before the request, so a failed or cancelled send leaves it pending and the
 * Send button becomes Retry. Only a successful reply clears the pending flag, commits the prepared
 * context to the session and appends the assistant message. The flags _busy, _unsaved,
 * _historyConflict and _closed gate every handler. SaveUnsavedSession must succeed before the
 * window switches to, creates or sends from another session.
 */
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Modules.LRPS;
using telretia.UI;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telretia.Modules.Chat.Windows;public partial class ChatWindow : Window
{
    /// <summary>
    /// Passed through to context preparation; it is null when the parameterless constructor is
    /// used.
    /// </summary>
    private readonly string _journalPath;
    private readonly ChatClient _client = new ChatClient();
    private readonly ObservableCollection<ChatSession> _sessions = new ObservableCollection<ChatSession>();
    private ChatSession _session;
    /// <summary>
    /// Exists only while SendAsync runs and is linked to the runtime token, so Stop, closing the
    /// window or runtime cancellation all end the request.
    /// </summary>
    private CancellationTokenSource _request;
    /// <summary>
    /// Set only after the pending message is saved and cleared in SendAsync's finally block; while
    /// it is set, history, new, delete and connection actions are ignored.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// Set only after a reply is appended; it is cleared by a successful save or by deleting the
    /// selected session.
    /// </summary>
    private bool _unsaved;
    /// <summary>
    /// Once a SessionConflictException sets this flag, nothing clears it: saving and sending are
    /// refused and every status shows the conflict text.
    /// </summary>
    private bool _historyConflict;
    public ChatWindow() : this(null) { }
    public ChatWindow(string journalPath)
    {
        // If the license check fails, the constructor throws and no window exists.
        if (!ChatRevitContext.UpdateLicenseState())
            throw new OperationCanceledException();

        _journalPath = journalPath;InitializeComponent();this.SetRevitAsOwner();
        HistoryList.ItemsSource = _sessions;bool loadFailed = false;
        // A load failure can come back through the out flag or as an exception, and both paths set
        // loadFailed.
        try { foreach (ChatSession item in ChatStorage.LoadSessions(out loadFailed)) _sessions.Add(item); }
        catch (Exception ex) { loadFailed = true; ReportFailure("load chat history", "Chat_HistoryLoadFailed", ex); }
        // Setting SelectedIndex raises History_SelectionChanged, which sets _session and renders
        // it.
        if (_sessions.Count == 0) NewChat(); else HistoryList.SelectedIndex = 0;
        if (loadFailed) SetStatus("Chat_HistoryLoadFailed", true);
        Closed += OnClosed;
        // Removed again in OnClosed so the static event does not keep a closed window alive.
        ChatRevitContext.LicenseUnavailable += Close;
    }

    /// <summary>
    /// A pending message is always the last one: a saved user message that has no reply yet.
    /// </summary>
    private ChatMessage PendingMessage { get { ChatMessage last = _session?.Messages.LastOrDefault(); return last != null && last.IsPending ? last : null; } }
    private void NewChat()
    {
        // Credentials are loaded here only to check them, so broken connection settings block a
        // new chat; the true flag keeps the exception contents out of the log. An existing session
        // with no messages is reused rather than adding a second empty one.
        if (!SaveUnsavedSession()) return;try { ChatStorage.LoadCredentials(); }
        catch (Exception ex) { ReportFailure("load connection settings", "Chat_LoadCredentialsFailed", ex, true); return; }ChatSession empty = _sessions.FirstOrDefault(item => item.Messages.Count == 0);
        if (empty == null)
        {
            empty = new ChatSession();
            _sessions.Insert(0, empty);
        }

        HistoryList.SelectedItem = empty;
        MessageInput.Focus();
    }

    private void New_Click(object sender, RoutedEventArgs e) { if (!_busy) NewChat(); }private void Delete_Click(object sender, RoutedEventArgs e)
    {e.Handled = true;if (_busy) return;
        // The ✕ button sits inside the item template, so its DataContext is the session in that
        // row.
        ChatSession item = (sender as FrameworkElement)?.DataContext as ChatSession;
        // Deleting a session other than the current one first saves the current one's unsaved
        // reply; deleting the current one discards it instead.
        if (item == null || (!ReferenceEquals(item, _session) && !SaveUnsavedSession())) return;try { ChatStorage.DeleteSession(item); }
        catch (Exception ex) { ReportFailure("delete chat history", "Chat_DeleteFailed", ex); return; }Logger.Write($"Chat history deleted. Session: '{item.SessionId}'.");
        bool selected = ReferenceEquals(item, _session);
        // Clearing _session first makes the later SaveUnsavedSession calls return true without
        // writing the deleted session back.
        if (selected) { _unsaved = false; _session = null; }
        _sessions.Remove(item);
        if (!selected) return;if (_sessions.Count > 0) HistoryList.SelectedIndex = 0; else NewChat();
        // If NewChat failed on credentials, _session is still null, so the deleted conversation is
        // cleared from view here.
        if (_session == null) { MessagesPanel.Children.Clear(); MessageInput.Clear(); UpdateControls(); }
    }

    private void History_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_busy) return;
        ChatSession next = HistoryList.SelectedItem as ChatSession;
        // If the current session cannot be saved, the list selection is moved back so the view and
        // _session stay in step.
        if (next == null) return;if (!SaveUnsavedSession()) { HistoryList.SelectedItem = _session; return; }
        _session = next;
        // A pending message's text is put back into the input (which stays read-only) so Retry
        // resends exactly that text.
        MessageInput.Text = PendingMessage?.Content ?? string.Empty;
        SetStatus(PendingMessage == null ? null : "Chat_Unsent");
        RenderMessages();
        UpdateControls();
    }

    private void Connection_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;ChatSettingsWindow settings = new ChatSettingsWindow { Owner = this };
        if (settings.ShowDialog() == true)
        {
            ChatMessage pending = PendingMessage;
            // New connection settings invalidate the context already built for the pending
            // message, so the next retry rebuilds it.
            if (pending != null) { pending.PreparedContent = null; pending.PreparedContext = null; }
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        StartSend();
    }

    private void Message_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left alone so the multi-line TextBox inserts a newline; plain Enter
        // sends.
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;

        e.Handled = true;
        StartSend();
    }

    /// <summary>
    /// TextChanged can fire before the named controls are assigned, hence the null check.
    /// </summary>
    private void Message_TextChanged(object sender, TextChangedEventArgs e)
    {if (SendButton != null) UpdateControls();}

    private void StartSend()
    {
        if (!ChatRevitContext.IsEnabled) { Close(); return; }if (_busy || _closed || _historyConflict || _session == null || string.IsNullOrWhiteSpace(MessageInput.Text)) return;

        // The send runs as a tracked background task; the guards above keep a second one from
        // starting.
        TelretiaRuntime.Track(SendAsync());
    }

    private async Task SendAsync()
    {
        using IDisposable operation = TelretiaRuntime.EnterOperation();
        // A null scope means no operation may start now, so the send is dropped without changing
        // any state.
        if (operation == null) return;
        if (!ChatRevitContext.IsEnabled) { Close(); return; }ChatCredentials credentials;try { credentials = ChatStorage.LoadCredentials(); }
        catch (Exception ex) { ReportFailure("load connection settings", "Chat_LoadCredentialsFailed", ex, true); return; }if (!SaveUnsavedSession()) return;
        // On a retry the stored pending message is reused and the input text is ignored.
        ChatMessage pending = PendingMessage;bool isNewMessage = pending == null;
        if (isNewMessage)
        {
            pending = new ChatMessage { Role = "user", Content = MessageInput.Text.Trim(), IsPending = true };
            _session.Messages.Add(pending);
            if (string.IsNullOrWhiteSpace(_session.Title))
            {
                string title = pending.Content.Replace('\r', ' ').Replace('\n', ' ');
                // A 75-character first message, with line breaks turned into spaces, becomes a
                // title of its first 60 characters followed by "…".
                _session.Title = title.Length > 60 ? title.Substring(0, 60) + "…" : title;
            }
        }try { ChatStorage.SaveSession(_session); }
        catch (Exception ex) { if (isNewMessage) _session.Messages.Remove(pending); ReportFailure("save pending message", "Chat_SaveFailed", ex); return; }
        // _busy is set only after the save succeeds, so every earlier return leaves the controls
        // enabled.
        _busy = true;
        _request = CancellationTokenSource.CreateLinkedTokenSource(TelretiaRuntime.Cancellation);
        MessageInput.Text = pending.Content;
        RenderMessages();
        UpdateControls();
        SetStatus("Chat_Waiting");
        Logger.Write($"Chat request started. Session: '{_session.SessionId}'. Retry: {!isNewMessage}. Simulation: {credentials.IsSimulation}.");
        try
        {
            string response;
            // Context is built only once for each pending message; a retry after a send failure
            // reuses PreparedContent unless Connection_Click cleared it.
            if (pending.PreparedContent == null)
            {try
            {
                // The live snapshot is awaited first; the heavier preparation then runs off the UI
                // thread with the same token.
                ChatLiveSnapshot live = await ChatRevitContext.RequestAsync(_request.Token);
                await Task.Run(() =>
                {
                    // The new context is kept on the message and copied to the session only after
                    // a reply arrives, so a failed send leaves _session.Context unchanged.
                    pending.PreparedContent = ChatContext.PrepareWithLiveContext(
                        pending.Content, credentials, _journalPath, _session.Context, live, out ChatContextState preparedContext,
                        _request.Token);
                    pending.PreparedContext = preparedContext;
                }, _request.Token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                ReportFailure("prepare request context", "Chat_ContextFailed", ex);
                return;
            }
}
            // The context may have been disabled during the awaits; throwing routes this through
            // the cancellation branch below.
            if (!ChatRevitContext.IsEnabled) throw new OperationCanceledException();if (credentials.IsSimulation)
            {
                try
                {
                    _request.Token.ThrowIfCancellationRequested();
                    // Simulation mode writes the prepared request to storage instead of the
                    // network, and the returned reference goes into the reply text.
                    string reference = await Task.Run(() => ChatStorage.AppendSimulation(
                        _session.SessionId, pending.PreparedContent));
                    response = "Chat_SimulationReply".Translate(reference);
                }
                catch (Exception ex) when (!_request.IsCancellationRequested)
                {
                    ReportFailure("write simulation request", "Chat_SimulationFailed", ex);
                    return;
                }
            }
            else
            {
                // A reply that arrives after Stop was pressed is thrown away by the next line and
                // the message stays pending.
                response = await _client.SendAsync(credentials, pending.PreparedContent, _session.SessionId, _request.Token);
                _request.Token.ThrowIfCancellationRequested();
            }
            if (!ChatRevitContext.IsEnabled) throw new OperationCanceledException();

            // Completion order: clear the pending flag, commit the context, drop the prepared
            // data, append the reply, then save.
            pending.IsPending = false;
            _session.Context = pending.PreparedContext;
            pending.PreparedContent = null;
            pending.PreparedContext = null;
            _session.Messages.Add(new ChatMessage { Role = "assistant", Content = response });
            _unsaved = true;
            // If this save fails, _unsaved stays true, the error status stays visible, and the
            // save is tried again on the next switch, send or close.
            SaveUnsavedSession();
            MessageInput.Clear();
            if (!_unsaved) SetStatus(null);
            Logger.Write($"Chat response received. Session: '{_session.SessionId}'. History saved: {!_unsaved}.",
                _unsaved ? LogLevel.Warning : LogLevel.Info);
            RenderMessages();
        }
        catch (ChatHttpException ex)
        {
            Logger.Write($"Chat request failed. Session: '{_session.SessionId}'. HTTP: {ex.StatusCode}.", LogLevel.Error);
            Logger.Write(ex, LogLevel.Error);
            SetStatus("Chat_HttpFailed", true, ex.StatusCode.ToString());
        }
        catch (OperationCanceledException)
        {
            // A cancellation that came from neither the linked token nor a disabled context, such
            // as a client timeout, is reported as a timeout.
            bool cancelled = _request.IsCancellationRequested || !ChatRevitContext.IsEnabled;
            Logger.Write($"Chat request {(cancelled ? "cancelled" : "timed out")}. Session: '{_session.SessionId}'.",
                cancelled ? LogLevel.Info : LogLevel.Warning);
            // OnClosed cancels the request, so a window that is already closed gets no status
            // update.
            if (!_closed) SetStatus(cancelled ? "Chat_Cancelled" : "Chat_Timeout", true);
        }
        catch (InvalidDataException ex)
        {
            ReportFailure("read endpoint response", "Chat_ResponseInvalid", ex);
        }
        catch (HttpRequestException ex)
        {
            ReportFailure("send endpoint request", "Chat_RequestFailed", ex);
        }
        catch (Exception ex)
        {
            ReportFailure("complete request", "Chat_RequestFailed", ex);
        }
        finally
        {
            // Runs on every path, including the early returns inside the try, so _busy is always
            // released.
            _request.Dispose();
            _request = null;
            _busy = false;
            if (!_closed)
            {
                // Refreshing the list makes a title set on the first message appear in the
                // history.
                HistoryList.Items.Refresh();
                UpdateControls();
                MessageInput.Focus();
            }
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) { _request?.Cancel(); }private bool SaveUnsavedSession()
    {
        // After a conflict nothing more is written; callers treat false as a reason to abort.
        if (_historyConflict) return false;
        if (!_unsaved || _session == null) return true;
        try { ChatStorage.SaveSession(_session); _unsaved = false; return true; }
        catch (Exception ex) { ReportFailure("save chat history", "Chat_SaveFailed", ex); return false; }
    }

    private void ReportFailure(string operation, string statusKey, Exception exception, bool containsCredentials = false)
    {
        if (exception is ChatStorage.SessionConflictException) _historyConflict = true;
        LogLevel level = exception is ChatStorage.SessionConflictException ? LogLevel.Warning : LogLevel.Error;
        Logger.Write($"Chat operation failed: {operation}. Session: '{_session?.SessionId ?? "<none>"}'.", level);
        // Exceptions that may carry credentials or JSON content are logged only by type and
        // HRESULT.
        if (containsCredentials || exception is Newtonsoft.Json.JsonException)
            Logger.Write($"Exception: {exception.GetType().FullName}; HRESULT: 0x{exception.HResult:X8}. Sensitive exception contents omitted.", level);
        else Logger.Write(exception, level);
        SetStatus(statusKey, true);
        // A new conflict disables the controls at once rather than waiting for the next UI update.
        if (_historyConflict) UpdateControls();
    }

    private void UpdateControls()
    {
        if (SendButton == null || _closed) return;
        bool pending = PendingMessage != null;
        SendButton.Content = (pending ? "Chat_Retry" : "Chat_Send").Translate();
        // Retry stays available for a pending message because its text is kept in the input.
        SendButton.IsEnabled = !_busy && !_historyConflict && _session != null
                               && !string.IsNullOrWhiteSpace(MessageInput.Text);
        MessageInput.IsReadOnly = _busy || pending || _historyConflict;
        NewButton.IsEnabled = HistoryList.IsEnabled = ConnectionButton.IsEnabled = !_busy && !_historyConflict;
        StopButton.Visibility = WaitingProgress.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderMessages()
    {
        MessagesPanel.Children.Clear();
        if (_session.Messages.Count == 0)
        {
            MessagesPanel.Children.Add(new TextBlock
            {
                Text = "Chat_Empty".Translate(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource(StaticResourceKeys.Foreground.Muted),
                Margin = (Thickness)FindResource(StaticResourceKeys.Layout.Padding.Content)
            });
            return;
        }

        ChatMarkdown markdown = new ChatMarkdown(this);
        foreach (ChatMessage message in _session.Messages)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = (message.Role == "user" ? "Chat_You" : "Chat_Assistant").Translate(),
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource(StaticResourceKeys.Foreground.Muted),
                Margin = (Thickness)FindResource(StaticResourceKeys.Layout.Margin.RelatedBottom)
            });
            System.Windows.Documents.FlowDocument document = markdown.CreateDocument(
                message.Content, message.Role == "assistant");
            // The outer margins of the first and last blocks are zeroed so the card padding alone
            // sets the spacing.
            if (document.Blocks.FirstBlock is System.Windows.Documents.Block first)
                first.Margin = new Thickness(first.Margin.Left, 0, first.Margin.Right, first.Margin.Bottom);
            if (document.Blocks.LastBlock is System.Windows.Documents.Block last)
                last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
            RichTextBox content = new RichTextBox
            {
                Style = (Style)FindResource(StaticResourceKeys.Style.ConsoleRichTextBox),
                IsReadOnly = true,
                IsDocumentEnabled = true,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Document = document
            };
            stack.Children.Add(content);
            Thickness spacing = (Thickness)FindResource(StaticResourceKeys.Layout.Padding.Content);
            MessagesPanel.Children.Add(new Border
            {
                Background = (Brush)FindResource(message.Role == "user" ? StaticResourceKeys.Background.Panel.Light : StaticResourceKeys.Background.Card),
                CornerRadius = (CornerRadius)FindResource(StaticResourceKeys.Border.Radius.Large),
                Padding = spacing,
                Margin = new Thickness(message.Role == "user" ? spacing.Left : 0, MessagesPanel.Children.Count > 0 ? spacing.Top : 0, 0, 0),
                Child = stack
            });
        }

        // Scrolling is deferred until the new cards have been laid out; otherwise the end position
        // would be out of date.
        Dispatcher.InvokeAsync(() => { if (!_closed) ConversationScroll.ScrollToEnd(); });
    }

    private void SetStatus(string key, bool error = false, params object[] args)
    {
        // Once a conflict exists, every status call shows the conflict message as an error.
        if (_historyConflict) { key = "Chat_HistoryConflict"; error = true; args = Array.Empty<object>(); }
        if (_closed) return;
        StatusText.Text = key == null ? string.Empty : args.Length == 0 ? key.Translate() : key.Translate(args);
        StatusText.Foreground = (Brush)FindResource(error ? StaticResourceKeys.Foreground.Status.Error : StaticResourceKeys.Foreground.Muted);
    }

    private void OnClosed(object sender, EventArgs e)
    {
        ChatRevitContext.LicenseUnavailable -= Close;
        // The save runs before _closed is set, so a failure can still update the status text.
        SaveUnsavedSession();
        _closed = true;
        // An in-flight SendAsync ends through its cancellation branch and skips UI updates because
        // _closed is now true.
        _request?.Cancel();
        _client.Dispose();
    }
}
