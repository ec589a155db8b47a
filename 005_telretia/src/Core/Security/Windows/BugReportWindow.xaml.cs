/*
 * Collects a bug description and log-file consent from the user and submits them through
 * LicenseService. A click first passes the TelretiaRuntime operation check, then TryValidateInput, and
 * only then SendBugReportAsync. Validation messages appear when a send is attempted and clear as
 * each field is fixed. Success closes the window with a true DialogResult, while any failure keeps
 * it open, shows an error dialog and re-enables the button for another try.
 */
using Autodesk.Revit.UI;
using telretia.Security;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace telretia.Core.Security.Windows
{
    public partial class BugReportWindow : Window
    {
        public BugReportWindow()
        {
            InitializeComponent();

            // Make window a child of Revit
            telretia.UI.StaticWindowHelpers.SetRevitAsOwner(this);
            // Caps the height at 0.75 of Revit's window, so a long description scrolls inside the
            // ScrollViewer and the window stays within that height.
            telretia.UI.StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);

            // A null version number is shown as an empty footer.
            VersionNumber.Text = Globals.AddinVersionNumber ?? "";
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            using var operation = TelretiaRuntime.EnterOperation();
            // A null operation ends the click before validation, so no message is shown.
            if (operation == null)
            {
                return;
            }

            if (!TryValidateInput())
            {
                return;
            }

            await SendBugReportAsync();
        }

        private bool TryValidateInput()
        {
            bool hasDescription = !string.IsNullOrWhiteSpace(ErrorDescriptionTextBox.Text);
            // IsChecked is a nullable bool, and null is treated as no consent.
            bool hasConsent = SendLogFileCheckBox.IsChecked.GetValueOrDefault();

            DescriptionValidationText.Visibility = hasDescription ? Visibility.Collapsed : Visibility.Visible;
            ConsentValidationText.Visibility = hasConsent ? Visibility.Collapsed : Visibility.Visible;

            // Both messages are already set, but focus goes only to the first missing field, the
            // description before the checkbox.
            if (!hasDescription)
            {
                ErrorDescriptionTextBox.BringIntoView();
                ErrorDescriptionTextBox.Focus();
            }
            else if (!hasConsent)
            {
                SendLogFileCheckBox.BringIntoView();
                SendLogFileCheckBox.Focus();
            }

            return hasDescription && hasConsent;
        }

        private void Description_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before the TextBlock declared
            // after the TextBox is assigned.
            if (DescriptionValidationText != null
                && !string.IsNullOrWhiteSpace(ErrorDescriptionTextBox.Text))
            {
                DescriptionValidationText.Visibility = Visibility.Collapsed;
            }
        }

        private void Consent_Checked(object sender, RoutedEventArgs e)
        {
            // Only checking clears the message, and unchecking does not show it again until the
            // next send attempt.
            if (ConsentValidationText != null)
            {
                ConsentValidationText.Visibility = Visibility.Collapsed;
            }
        }

        private async Task SendBugReportAsync()
        {
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation == null)
            {
                return;
            }

            try
            {
                // Blocks repeated sends while the request is pending, and the finally block
                // enables the button again on every path.
                SendButton.IsEnabled = false;

                Logger.Write("Bug report send button clicked.");

                var response = await LicenseService.SendBugReportAsync(
                    ErrorDescriptionTextBox.Text,
                    SendLogFileCheckBox.IsChecked.GetValueOrDefault());

                if (response.Success)
                {
                    Logger.Write("Bug report was sent successfully.");
                    DialogResult = true;
                    Close();
                    return;
                }

                Logger.Write($"Bug report failed. HTTP: {response.HttpStatusCode}. Code: {response.Code}.",
                    LogLevel.Error);
                // Only the "log_unavailable" code gets its own message, and every other code uses
                // the generic one.
                ShowSendFailure(response.Code == "log_unavailable"
                    ? "BugReport_LogUnavailable"
                    : "BugReport_SendFailed");
            }
            catch (OperationCanceledException)
            {
                // A cancellation shows the generic failure but, unlike other exceptions, is not
                // logged.
                ShowSendFailure("BugReport_SendFailed");
            }
            catch (Exception ex)
            {
                Logger.Write("Bug report window could not complete the send operation.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                ShowSendFailure("BugReport_SendFailed");
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }

        private static void ShowSendFailure(string messageKey)
        {
            // messageKey is a resource key passed to i18n, not the message text itself.
            var dialog = new telretiaDialog(
                i18n.GetString("WindowTitle_BugReport"),
                "BugReport.SendFailed",
                TaskDialogIcon.TaskDialogIconError)
            {
                MainContent = i18n.GetString(messageKey),
                CommonButtons = TaskDialogCommonButtons.Close
            };
            dialog.ShowDialog();
        }
    }
}
