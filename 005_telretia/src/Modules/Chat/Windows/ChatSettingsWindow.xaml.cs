/*
 * Edits the connection settings in a window owned by the Revit window: the constructor loads them
 * through ChatStorage.LoadCredentials, and Save_Click validates the form, writes the values into
 * that same loaded object and saves it through ChatStorage.SaveCredentials. Keeping the one object
 * matters, because it carries the fingerprint that lets the save detect a file changed after
 * loading. A load failure or a save conflict disables saving for the rest of the window's life.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;
using telretia.UI;
using telretia.UI.UserControls;

namespace telretia.Modules.Chat.Windows
{
    /// <summary>Window for configuring the optional chat bridge.</summary>
    public partial class ChatSettingsWindow : Window
    {
        /// <summary>Prevents an empty form from overwriting an unread settings file.</summary>
        private bool _credentialsLoaded;

        /// <summary>Initializes the window and loads existing settings.</summary>
        public ChatSettingsWindow()
        {
            InitializeComponent();
            this.SetRevitAsOwner();
            this.SetMaxHeightToRevitWindow(0.75);
            try
            {
                var credentials = ChatStorage.LoadCredentials();
                _credentials = credentials;
                UrlInput.Text = credentials.Url;
                BearerInput.Password = credentials.Bearer;
                NameInput.Text = credentials.PreferredName;
                // Set last, so any failure above leaves saving blocked and an empty form can never
                // replace the file.
                _credentialsLoaded = true;
            }
            catch (Exception exception)
            {
                SaveButton.IsEnabled = false;
                ReportFailure("load", exception);
                ShowError("Chat_CredentialsLoadBlocked");
            }
        }

        /// <summary>Local credentials currently being edited.</summary>
        private ChatCredentials _credentials;

        /// <summary>Normalizes and saves the optional chat bridge connection.</summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Also guards against a click after a failed load or a conflict, even though the
            // button is disabled then.
            if (!_credentialsLoaded) return;
            string url = UrlInput.Text.Trim();
            string token = BearerInput.Password.Trim();
            // A pasted header value is accepted: "Bearer abc123" becomes "abc123", and the
            // remaining token is trimmed again.
            if (token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = token.Substring("Bearer ".Length).Trim();
            // An empty URL is allowed and leaves the connection in simulation; a non-empty one
            // must pass ChatClient.IsValidUrl, and the token may not contain spaces, tabs or line
            // breaks.
            if ((url.Length > 0 && !ChatClient.IsValidUrl(url)) ||
                token.IndexOfAny(new[] { '\r', '\n', ' ', '\t' }) >= 0)
            {
                ShowError("Chat_InvalidConnection");
                return;
            }
            try
            {
                _credentials.Url = url;
                _credentials.Bearer = token;
                _credentials.PreferredName = NameInput.Text.Trim();
                // The fields are set before saving, so after a failed save the object holds the
                // typed values rather than the stored ones.
                ChatStorage.SaveCredentials(_credentials);
                telretia.Core.Logger.Write("Chat connection settings saved.", telretia.Core.LogLevel.Info);
                // Setting DialogResult closes the window with a true result.
                DialogResult = true;
            }
            catch (ChatStorage.CredentialsConflictException exception)
            {
                // After a conflict the object's fingerprint no longer matches the file, so saving
                // stays blocked until the window is opened again.
                _credentialsLoaded = false;
                SaveButton.IsEnabled = false;
                ReportFailure("save", exception);
                ShowError("Chat_CredentialsConflict");
            }
            catch (Exception exception) { ReportFailure("save", exception); ShowError("Chat_SaveFailed"); }
        }

        /// <summary>Records a bounded technical type without connection contents.</summary>
        private static void ReportFailure(string operation, Exception exception)
        {
            // Only the exception type and HRESULT are written, never its message; conflicts log as
            // warnings and everything else as errors.
            telretia.Core.Logger.Write(
                $"Chat connection settings {operation} failed. Exception: {exception.GetType().FullName}; HRESULT: 0x{exception.HResult:X8}. Sensitive exception contents omitted.",
                exception is ChatStorage.CredentialsConflictException ?
                    telretia.Core.LogLevel.Warning : telretia.Core.LogLevel.Error);
        }

        /// <summary>Displays a localized validation error.</summary>
        private void ShowError(string key)
        {
            // Nothing in this class hides the error again, so it stays visible until the window
            // closes.
            ErrorText.Text = telretia.Core.StringTranslationExtensions.Translate(key);
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
