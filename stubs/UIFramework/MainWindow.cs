// Stand-in for Autodesk UIFramework (Revit's WPF shell, host program not served by any registry):
// Revit's main window and its Home (model browser) container. The
// container is a content control whose IsOpen says whether the Home screen is shown.
using System.Windows;
using System.Windows.Controls;

namespace UIFramework
{
    public partial class MainWindow : Window
    {
        private static MainWindow _mainWindow;
        private ModelBrowserContainer _modelBrowserContainer;

        public static MainWindow getMainWnd() => _mainWindow;

        public ModelBrowserContainer getModelBrowserContainer() => _modelBrowserContainer;
    }

    public partial class ModelBrowserContainer : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(ModelBrowserContainer), new PropertyMetadata(false));

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }
    }
}
