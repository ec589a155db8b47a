/*
 * The title bar of the telretia windows: SOLRONIX's TitleBar (SOLRONIX.UI.UserControls), held as
 * the only child. WPF loads a XAML control's content only into an object whose class is in that
 * control's own assembly (Application.LoadComponent), so a telretia class cannot derive from it.
 */
using System.Windows.Controls;

namespace telretia.UI.UserControls
{
    public class TitleBar : Decorator
    {
        private readonly SOLRONIX.UI.UserControls.TitleBar _bar = new SOLRONIX.UI.UserControls.TitleBar();

        public TitleBar()
        {
            Child = _bar;
        }

        public string IconSymbol
        {
            get => _bar.IconSymbol;
            set => _bar.IconSymbol = value;
        }

        public bool ShowMaximizeButton
        {
            get => _bar.ShowMaximizeButton;
            set => _bar.ShowMaximizeButton = value;
        }
    }
}
