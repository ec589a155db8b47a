/*
 * Shows why the selected elements may not be visible in the active view: a tree with one node per
 * element and its checks, each with its state, and the chosen node's detail and remedy beside it.
 * The tree is built once, when the window opens, from the command's selection; the window closes
 * when the document changes, so it never shows stale results.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.DudeWheresMyElement.Windows
{
    public partial class VisibilityDiagnosticWindow : Window
    {
        public ObservableCollection<DiagnosticNode> Nodes { get; } = new ObservableCollection<DiagnosticNode>();

        public VisibilityDiagnosticWindow(UIApplication application, ElementId[] ids)
        {
            InitializeComponent();
            Title = i18n.GetString("Dude_Title");
            UIDocument uidoc = application.ActiveUIDocument;
            View view = uidoc.ActiveView;
            ViewText.Text = view.Name;
            foreach (DiagnosticNode node in VisibilityDiagnosis.Build(uidoc.Document, view, ids))
                Nodes.Add(node);
            DataContext = this;
        }

        private void NodeTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var node = e.NewValue as DiagnosticNode;
            TitleText.Text = node?.Title ?? string.Empty;
            StateText.Text = node == null ? string.Empty : node.SummaryState.ToString();
            DetailText.Text = node?.Detail ?? string.Empty;
            RemedyText.Text = node?.Remedy ?? string.Empty;
        }
    }
}
