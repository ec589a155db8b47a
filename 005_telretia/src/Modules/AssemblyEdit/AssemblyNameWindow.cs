/*
 * Shows the current name selected for editing. On OK it passes the trimmed text to the rename
 * callback, and the dialog closes with a true result only when the callback accepts it. Otherwise
 * it shows an error and returns focus to the box.
 */
using System;
using System.Windows;
using telretia.Core;
using telretia.UI;
using telretia.UI.StaticResourcesHelpers;
using telretia.UI.UserControls;

namespace telretia.Modules.AssemblyEdit;

public partial class AssemblyNameWindow : Window
{
    private readonly Func<string, bool> _tryRename;

    internal AssemblyNameWindow(string currentName, Func<string, bool> tryRename)
    {
        InitializeComponent();
        _tryRename = tryRename;
        NameTextBox.Text = currentName;

        this.SetRevitAsOwner();
        this.SetMaxHeightToRevitWindow(0.75);
        Loaded += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        // An empty trimmed name never reaches the callback and shows the same error as a rejected
        // one.
        if (name.Length > 0 && _tryRename(name))
        {
            DialogResult = true;
            return;
        }

        ErrorTextBlock.Text = "AssemblyEditTest_NameFailed".Translate();
        NameTextBox.Focus();
    }
}
