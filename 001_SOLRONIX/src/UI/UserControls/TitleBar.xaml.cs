/*
 * Code-behind for a custom title bar that acts on whichever window hosts it. Its buttons minimize,
 * toggle maximize and close that window, and pressing on the bar drags the window. While the bar
 * is loaded, it follows the window's state changes to set an 8-unit border when maximized and none
 * otherwise. A double-click toggles maximize, and dragging a maximized window first restores it
 * under the pointer. ShowMinimizeButton and ShowMaximizeButton also gate the matching actions in
 * code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SOLRONIX.UI.UserControls
{
    public partial class TitleBar
    {
        private bool _restoredByPress;

        /// <summary>
        /// Both flags default to true. When ShowMaximizeButton is false, the maximize click, the
        /// double-click and the drag of a maximized window do nothing; when ShowMinimizeButton is
        /// false, minimize does nothing.
        /// </summary>
        public static readonly DependencyProperty ShowMinimizeButtonProperty =
            DependencyProperty.Register(nameof(ShowMinimizeButton), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));
        public static readonly DependencyProperty ShowMaximizeButtonProperty =
            DependencyProperty.Register(nameof(ShowMaximizeButton), typeof(bool), typeof(TitleBar), new PropertyMetadata(true));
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
            this.InitializeComponent();
            this.Loaded += TitleBar_Loaded;
            this.Unloaded += TitleBar_Unloaded;
        }

        /// <summary>
        /// Subscribes to state changes and applies the border once for the current state, since the
        /// window may already be maximized when the bar loads.
        /// </summary>
        private void TitleBar_Loaded(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.StateChanged += OwnerWindow_StateChanged;
                ApplyMaximizedBorderThickness(parentWindow);
            }
        }

        private void TitleBar_Unloaded(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.StateChanged -= OwnerWindow_StateChanged;
            }
        }

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                ApplyMaximizedBorderThickness(window);
            }
        }

        /// <summary>
        /// Called on load and on every state change, so the border always follows the current
        /// window state.
        /// </summary>
        private void ApplyMaximizedBorderThickness(Window win)
        {
            if (win.WindowState == WindowState.Maximized)
            {
                win.BorderThickness = new Thickness(8);
            }
            else
            {
                win.BorderThickness = new Thickness(0);
            }
        }

        /// <summary>
        /// A double-click toggles maximize when allowed and then stops. A press whose original
        /// source is a Button, TextBox or ComboBox is ignored, so that control keeps the click.
        /// Otherwise the window is dragged. Any exception, for example from DragMove when the left
        /// button is no longer down, is swallowed.
        /// </summary>
        private void TitleBarRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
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

                var parentWindow = Window.GetWindow(this);
                if (parentWindow == null) return;

                if (e.OriginalSource is DependencyObject dependencyObject)
                {
                    if (dependencyObject is Button || dependencyObject is System.Windows.Controls.TextBox || dependencyObject is System.Windows.Controls.ComboBox)
                    {
                        return;
                    }
                }

                // A maximized window is first restored and moved, so the pointer keeps its
                // relative horizontal position on the narrower restored window before the drag
                // starts.
                if (parentWindow.WindowState == WindowState.Maximized)
                {
                    if (!ShowMaximizeButton)
                    {
                        return;
                    }

                    var relativeMousePos = e.GetPosition(this);
                    var globalMousePos = this.PointToScreen(relativeMousePos);
                    var presentationSource = PresentationSource.FromVisual(this);
                    if (presentationSource?.CompositionTarget != null)
                    {
                        globalMousePos = presentationSource.CompositionTarget.TransformFromDevice.Transform(globalMousePos);
                    }
                    // Gives the fraction of the width at which the pointer sits; NaN or infinity
                    // from a zero width falls back to the middle. A pointer at 300 on a 1200-wide
                    // window gives 0.25, and with a restored width of 800, the left edge is placed
                    // 200 units left of the pointer.
                    var relativeX = relativeMousePos.X / parentWindow.ActualWidth;
                    if (double.IsNaN(relativeX) || double.IsInfinity(relativeX))
                    {
                        relativeX = 0.5;
                    }

                    parentWindow.WindowState = WindowState.Normal;
                    _restoredByPress = true;

                    var restoredWidth = parentWindow.RestoreBounds.Width;
                    var targetX = globalMousePos.X - (restoredWidth * relativeX);
                    // Places the restored window's top edge 10 units above the pointer.
                    var targetY = globalMousePos.Y - 10;

                    parentWindow.Left = targetX;
                    parentWindow.Top = targetY;
                    parentWindow.DragMove();
                }
                else
                {
                    parentWindow.DragMove();
                }
            }
            catch (Exception)
            {
            }
        }

        private void MinimizeTopButton_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null && ShowMinimizeButton)
            {
                parentWindow.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Toggles between maximized and normal. A minimized window goes to maximized.
        /// </summary>
        private void MaximizeTopButton_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null && ShowMaximizeButton)
            {
                parentWindow.WindowState = (parentWindow.WindowState == WindowState.Maximized)
                                           ? WindowState.Normal
                                           : WindowState.Maximized;
            }
        }

        /// <summary>
        /// Unlike minimize and maximize, closing is not gated by any flag.
        /// </summary>
        private void CloseTopButton_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
        }
    }
}
