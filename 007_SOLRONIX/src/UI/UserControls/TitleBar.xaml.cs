/*
 * Code-behind for a custom title bar that controls its host window. Its buttons minimize, toggle
 * maximize and close the window. Pressing on the bar drags the window, a double-click toggles
 * maximize, and dragging a maximized window first restores it under the cursor. While loaded it
 * follows the window's StateChanged event, giving the window an 8-unit border when maximized and
 * none otherwise. ShowMinimizeButton and ShowMaximizeButton hide the buttons through the XAML
 * bindings and also gate the matching actions here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SOLRONIX.UI.UserControls
{
    public partial class TitleBar : UserControl
    {
        private bool _restoredByPress;

        public static readonly DependencyProperty ShowMinimizeButtonProperty =
            DependencyProperty.Register(nameof(ShowMinimizeButton), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowMaximizeButtonProperty =
            DependencyProperty.Register(nameof(ShowMaximizeButton), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));

        /// <summary>
        /// The default is a single icon-font character, shown in the first column through the XAML
        /// binding.
        /// </summary>
        public static readonly DependencyProperty IconSymbolProperty =
            DependencyProperty.Register(nameof(IconSymbol), typeof(string), typeof(TitleBar), new PropertyMetadata("\uF57E"));

        public bool ShowMinimizeButton
        {
            get => (bool)GetValue(ShowMinimizeButtonProperty);
            set => SetValue(ShowMinimizeButtonProperty, value);
        }

        public bool ShowMaximizeButton
        {
            get => (bool)GetValue(ShowMaximizeButtonProperty);
            set => SetValue(ShowMaximizeButtonProperty, value);
        }

        public string IconSymbol
        {
            get => (string)GetValue(IconSymbolProperty);
            set => SetValue(IconSymbolProperty, value);
        }

        public TitleBar()
        {
            InitializeComponent();
            Loaded += TitleBar_Loaded;
            Unloaded += TitleBar_Unloaded;
        }

        private void TitleBar_Loaded(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (w != null)
            {
                w.StateChanged += OwnerWindow_StateChanged;
                // Applied at once, so a window that is already maximized when the bar loads also
                // gets its border.
                ApplyMaximizedBorderThickness(w);
            }
        }

        private void TitleBar_Unloaded(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (w != null)
            {
                w.StateChanged -= OwnerWindow_StateChanged;
            }
        }

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            if (sender is Window win)
            {
                ApplyMaximizedBorderThickness(win);
            }
        }

        /// <summary>
        /// Runs on load and on every state change, so the border always matches the current
        /// WindowState.
        /// </summary>
        private void ApplyMaximizedBorderThickness(Window win)
        {
            if (win.WindowState == WindowState.Maximized)
                win.BorderThickness = new Thickness(8);
            else
                win.BorderThickness = new Thickness(0);
        }

        private void TitleBarRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A double-click toggles maximize only when that button is enabled and its first
                // press did not already restore the window, and it never starts a drag.
                if (e.ClickCount == 2)
                {
                    if (ShowMaximizeButton && !_restoredByPress)
                    {
                        MaximizeTopButton_Click(sender, e);
                    }
                    _restoredByPress = false;
                    return;
                }
                _restoredByPress = false;

                Window? win = Window.GetWindow(this);
                if (win is null) return;

                // Presses that start directly on a button, text box or combo box are not turned
                // into drags.
                if (e.OriginalSource is DependencyObject source)
                {
                    if (source is Button || source is TextBox || source is ComboBox)
                    {
                        return;
                    }
                }

                if (win.WindowState == WindowState.Maximized)
                {
                    // With maximize disabled, a maximized window cannot be dragged out of that
                    // state.
                    if (!ShowMaximizeButton) return;

                    var cursorPos = e.GetPosition(this);
                    var screenPos = PointToScreen(cursorPos);
                    var presentationSource = PresentationSource.FromVisual(this);
                    if (presentationSource?.CompositionTarget != null)
                    {
                        screenPos = presentationSource.CompositionTarget.TransformFromDevice.Transform(screenPos);
                    }
                    
                    // Keeps the cursor at the same fraction of the width after restoring. Example:
                    // a cursor at 300 on a 1200-wide window gives 0.25, so an 800-wide restored
                    // window gets Left = screen X - 200. A NaN or infinite result, as from a zero
                    // width, falls back to the centre.
                    double relativeX = cursorPos.X / win.ActualWidth;
                    if (double.IsNaN(relativeX) || double.IsInfinity(relativeX))
                    {
                        relativeX = 0.5;
                    }

                    win.WindowState = WindowState.Normal;
                    _restoredByPress = true;

                    // RestoreBounds is read after switching to Normal; Top is placed so the cursor
                    // sits 10 units below the window's top edge.
                    double restoreWidth = win.RestoreBounds.Width;
                    double newLeft = screenPos.X - restoreWidth * relativeX;
                    double newTop = screenPos.Y - 10.0;

                    win.Left = newLeft;
                    win.Top = newTop;

                    // Any exception from the restore or from DragMove is swallowed by the empty
                    // catch below.
                    win.DragMove();
                }
                else
                {
                    win.DragMove();
                }
            }
            catch (Exception)
            {
            }
        }

        private void MinimizeTopButton_Click(object sender, RoutedEventArgs e)
        {
            Window? win = Window.GetWindow(this);
            if (win is not null && ShowMinimizeButton)
                win.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Also called by a title bar double-click, which passes the mouse event arguments.
        /// </summary>
        private void MaximizeTopButton_Click(object sender, RoutedEventArgs e)
        {
            Window? win = Window.GetWindow(this);
            if (win is not null && ShowMaximizeButton)
                win.WindowState = win.WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
        }

        /// <summary>
        /// Closes whichever window currently hosts the bar, and does nothing if there is none.
        /// </summary>
        private void CloseTopButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
