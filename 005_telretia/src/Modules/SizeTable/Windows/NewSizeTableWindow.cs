/*
 * Modal dialog that asks for a new size table name. OK, or Return in the text box, accepts the
 * trimmed text into TableName and closes with DialogResult true, while Cancel closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace telretia.Modules.SizeTable.Windows
{
    public partial class NewSizeTableWindow : Window
    {
        /// <summary>
        /// Stays empty unless a non-blank name was accepted, so callers should read it only after a
        /// true dialog result.
        /// </summary>
        public string TableName { get; private set; } = string.Empty;

        public NewSizeTableWindow()
        {
            InitializeComponent();
            // Focus and selection are set once the window has loaded, so the user can type over
            // any text straight away.
            Loaded += delegate
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyDialogResult();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            ApplyDialogResult();
            e.Handled = true;
        }

        private void ApplyDialogResult()
        {
            var name = NameTextBox.Text.Trim();
            // A blank or whitespace-only entry keeps the dialog open and puts focus back in the
            // box instead of closing.
            if (string.IsNullOrWhiteSpace(name))
            {
                NameTextBox.Focus();
                return;
            }
            TableName = name;
            DialogResult = true;
        }
    }
}
