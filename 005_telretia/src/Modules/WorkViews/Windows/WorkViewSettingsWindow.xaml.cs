/*
 * Code-behind for a modal dialog that edits only the expansion margin. It shows the current value,
 * checks the typed number on Save and exposes it through ExpansionMillimeters, which the caller
 * reads once the dialog returns true.
 */
using System.Windows;
using telretia.Core;
using telretia.UI;
using telretia.UI.Behaviors;

namespace telretia.Modules.WorkViews.Windows
{
    public partial class WorkViewSettingsWindow : Window
    {
        internal double ExpansionMillimeters { get; private set; }

        internal WorkViewSettingsWindow(WorkViewSettings settings)
        {
            InitializeComponent();
            this.SetRevitAsOwner();

            // Drops trailing zeros and uses the user's culture, so 100 shows as "100" and 12.5 as
            // "12.5", or "12,5" where a comma is the decimal separator.
            ExpansionTextBox.Text = settings.ExpansionMillimeters.ToString("0.#############################", System.Globalization.CultureInfo.CurrentCulture);

            Loaded += (_, __) =>
            {
                ExpansionTextBox.Focus();
                ExpansionTextBox.SelectAll();
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Rejected input leaves ExpansionMillimeters unchanged and keeps the dialog open;
            // accepted input sets the result and closes it.
            if (!TextBoxInputBehavior.TryParseNumber(ExpansionTextBox.Text, out var expansion) ||
                double.IsNaN(expansion) || double.IsInfinity(expansion) || expansion < 0)
            {
                ShowValidationError(ExpansionTextBox);
                return;
            }

            ExpansionMillimeters = expansion;
            DialogResult = true;
        }

        private void ShowValidationError(System.Windows.Controls.TextBox input)
        {
            ErrorTextBlock.Text = "WorkViews_InvalidSettings".Translate();
            ErrorTextBlock.Visibility = Visibility.Visible;
            input.Focus();
            input.SelectAll();
        }
    }
}
