/*
 * Validates the bug report form, then submits it and closes the window or reports the failure. A
 * click validates through TryValidateInput, then runs SendBugReportAsync, which calls
 * LicenseService and routes any failure to ShowSendFailure. The two handlers for typing and
 * ticking only hide the validation messages. Both the click and the send enter a TelretiaRuntime
 * operation and do nothing when it returns null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using telretia.Security;
using telretia.UI;
using SOLRONIX.Licensing.Shared;

namespace telretia.Core.Security.Windows;

public partial class BugReportWindow
{
    public BugReportWindow()
    {
        InitializeComponent();
        StaticWindowHelpers.SetRevitAsOwner(this);
        // Caps the window at 75% of the Revit window's height so the scroll viewer handles long
        // content.
        StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.75);
        VersionNumber.Text = Globals.AddinVersionNumber ?? string.Empty;
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        using var runtimeOperation = SOLRONIX.Core.Shared.TelretiaRuntime.EnterOperation();
        if (runtimeOperation == null)
            return;
        if (!TryValidateInput())
            return;

        await SendBugReportAsync();
    }

    /// <summary>
    /// Both messages are updated together, but focus goes to the first missing field. Example:
    /// blank description and unticked box shows both messages and focuses the text box.
    /// </summary>
    private bool TryValidateInput()
    {
        bool hasDescription = !string.IsNullOrWhiteSpace(ErrorDescriptionTextBox.Text);
        bool hasConsent = SendLogFileCheckBox.IsChecked == true;

        DescriptionValidationText.Visibility = hasDescription ? Visibility.Collapsed : Visibility.Visible;
        ConsentValidationText.Visibility = hasConsent ? Visibility.Collapsed : Visibility.Visible;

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
        // Only hides the message, never shows it, so it reappears only on the next Send. The null
        // check covers the handler running before the validation text is connected.
        if (DescriptionValidationText != null && !string.IsNullOrWhiteSpace(ErrorDescriptionTextBox.Text))
            DescriptionValidationText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Unchecked has no handler, so clearing the box leaves the message hidden until the next
    /// validation.
    /// </summary>
    private void Consent_Checked(object sender, RoutedEventArgs e)
    {
        if (ConsentValidationText != null)
            ConsentValidationText.Visibility = Visibility.Collapsed;
    }

    private async Task SendBugReportAsync()
    {
        using var runtimeOperation = SOLRONIX.Core.Shared.TelretiaRuntime.EnterOperation();
        if (runtimeOperation == null)
            return;
        try
        {
            // Disabled while awaiting so repeated clicks cannot submit duplicates; the finally
            // block re-enables it on every path.
            SendButton.IsEnabled = false;
            Logger.Write("Bug report send button clicked.");

            var response = await LicenseService.SendBugReportAsync(
                ErrorDescriptionTextBox.Text,
                SendLogFileCheckBox.IsChecked == true);

            if (response.Success)
            {
                Logger.Write("Bug report was sent successfully.");
                DialogResult = true;
                Close();
                return;
            }

            Logger.Write($"Bug report failed. HTTP: {response.HttpStatusCode}. Code: {response.Code}.", LogLevel.Error);
            // Only the service code "log_unavailable" gets its own message; all other failures
            // share the generic one.
            ShowSendFailure(
                response.Code == "log_unavailable"
                    ? "BugReport_LogUnavailable"
                    : "BugReport_SendFailed");
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows the failure message but, unlike other exceptions, is not logged.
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
        // The title and both message keys are resolved through i18n, and the dialog offers only a
        // Close button.
        var failureDialog = new telretiaDialog(i18n.GetString("WindowTitle_BugReport"), "BugReport.SendFailed", Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconError)
        {
            MainContent = i18n.GetString(messageKey),
            CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close
        };

        failureDialog.ShowDialog();
    }
}
