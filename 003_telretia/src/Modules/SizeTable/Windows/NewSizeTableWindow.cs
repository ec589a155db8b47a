/*
 * Modal dialog that collects a trimmed, non-blank name: OK or Enter both go through one shared
 * check, Cancel closes with a false result, and the caller reads TableName after a true result.
 */
using System.Windows;
using System.Windows.Input;

namespace telretia.Modules.SizeTable.Windows {
    public partial class NewSizeTableWindow : Window {
        /// <summary>
        /// Stays empty unless the dialog closed with a true result.
        /// </summary>
        public string TableName { get; private set; } = string.Empty;

        public NewSizeTableWindow() {
            InitializeComponent();
            Loaded += (sender, args) => {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            ApplyDialogResult();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        private void NameTextBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Enter) {
                return;
            }

            ApplyDialogResult();
            // Marking the key handled keeps Enter from reaching other handlers once the name is
            // accepted.
            e.Handled = true;
        }

        private void ApplyDialogResult() {
            string name = NameTextBox.Text.Trim();
            // A blank or whitespace-only entry keeps the dialog open and puts focus back in the
            // box.
            if (string.IsNullOrWhiteSpace(name)) {
                NameTextBox.Focus();
                return;
            }

            TableName = name;
            DialogResult = true;
        }
    }
}
