/*
 * Non-modal notifications ("toasts") in the lower right corner of the screen. Show closes the
 * toast after the given seconds, ShowPersistent keeps it until the user closes it or presses its
 * action. Toasts need the WPF dispatcher captured by Initialize (called by the runtime start);
 * before that, or after Shutdown, nothing is shown, the text is logged and Show returns false.
 * The WPF parts live in ToastWindow and are only reached through ShowOnDispatcher, so callers
 * without WPF (tests under Mono) never load them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace telretia.Core.Notifications
{
    internal enum ToastKind
    {
        Info = 0,
        Information = Info,
        Warning = 1,
        Error = 2
    }

    internal static class ToastService
    {
        private static readonly object Sync = new object();
        /// <summary>The dispatcher of the thread that called Initialize, kept untyped.</summary>
        private static object _dispatcher;
        /// <summary>Open toast windows, kept untyped.</summary>
        private static readonly List<object> OpenToasts = new List<object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
            lock (Sync)
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
            }
        }

        internal static bool Show(string title, string message, double durationSeconds = 6, ToastKind kind = ToastKind.Info, string actionText = null, Action action = null)
        {
            return Post(title, message, Math.Max(1, durationSeconds), kind, actionText, action);
        }

        internal static bool ShowPersistent(string title, string message, string actionText = null, Action action = null, ToastKind kind = ToastKind.Info)
        {
            return Post(title, message, 0, kind, actionText, action);
        }

        /// <summary>
        /// Closes every open toast and stops showing new ones until the next Initialize.
        /// </summary>
        internal static void Shutdown()
        {
            object dispatcher;
            object[] open;
            lock (Sync)
            {
                dispatcher = _dispatcher;
                _dispatcher = null;
                open = OpenToasts.ToArray();
                OpenToasts.Clear();
            }

            if (dispatcher != null && open.Length > 0)
                CloseOnDispatcher(dispatcher, open);
        }

        private static bool Post(string title, string message, double seconds, ToastKind kind, string actionText, Action action)
        {
            object dispatcher;
            lock (Sync)
            {
                dispatcher = _dispatcher;
            }

            Logger.Write($"Toast ({kind}): {title} - {message}", kind == ToastKind.Error ? LogLevel.Error : kind == ToastKind.Warning ? LogLevel.Warning : LogLevel.Info);
            if (dispatcher == null)
                return false;

            try
            {
                return ShowOnDispatcher(dispatcher, title, message, seconds, kind, actionText, action);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ShowOnDispatcher(object dispatcherObject, string title, string message, double seconds, ToastKind kind, string actionText, Action action)
        {
            var dispatcher = (Dispatcher)dispatcherObject;
            if (dispatcher.HasShutdownStarted)
                return false;

            dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var toast = new ToastWindow(title, message, seconds, kind, actionText, action);
                    lock (Sync)
                    {
                        if (_dispatcher == null)
                            return;
                        OpenToasts.Add(toast);
                    }
                    toast.Closed += (_, _) => { lock (Sync) OpenToasts.Remove(toast); Arrange(); };
                    toast.Show();
                    Arrange();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Warning);
                }
            }));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseOnDispatcher(object dispatcherObject, object[] toasts)
        {
            var dispatcher = (Dispatcher)dispatcherObject;
            Action close = () =>
            {
                foreach (ToastWindow toast in toasts)
                    toast.Close();
            };
            if (dispatcher.CheckAccess())
                close();
            else if (!dispatcher.HasShutdownStarted)
                dispatcher.Invoke(close);
        }

        /// <summary>Stacks the open toasts upwards from the lower right corner of the work area.</summary>
        private static void Arrange()
        {
            object[] open;
            lock (Sync) open = OpenToasts.ToArray();
            Rect area = SystemParameters.WorkArea;
            double bottom = area.Bottom - 12;
            foreach (ToastWindow toast in open)
            {
                toast.UpdateLayout();
                double height = toast.ActualHeight > 0 ? toast.ActualHeight : 90;
                toast.Left = area.Right - toast.Width - 12;
                toast.Top = bottom - height;
                bottom -= height + 8;
            }
        }

        /// <summary>One toast: title, message, optional action button and a close button.</summary>
        private sealed class ToastWindow : Window
        {
            private readonly DispatcherTimer _timer;

            internal ToastWindow(string title, string message, double seconds, ToastKind kind, string actionText, Action action)
            {
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                ShowInTaskbar = false;
                ShowActivated = false;
                Topmost = true;
                Width = 340;
                SizeToContent = SizeToContent.Height;
                Background = Brushes.White;
                BorderThickness = new Thickness(1, 1, 1, 1);
                BorderBrush = kind == ToastKind.Error ? Brushes.Firebrick : kind == ToastKind.Warning ? Brushes.DarkOrange : Brushes.SteelBlue;
                Title = title ?? string.Empty;

                var panel = new StackPanel { Margin = new Thickness(12) };
                var header = new DockPanel();
                var close = new Button { Content = "\u2715", Width = 22, Height = 22, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                close.Click += (_, _) => Close();
                DockPanel.SetDock(close, Dock.Right);
                header.Children.Add(close);
                header.Children.Add(new TextBlock { Text = title ?? string.Empty, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = BorderBrush });
                panel.Children.Add(header);
                panel.Children.Add(new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

                if (action != null && !string.IsNullOrWhiteSpace(actionText))
                {
                    var button = new Button { Content = actionText, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
                    button.Click += (_, _) =>
                    {
                        Close();
                        try { action(); }
                        catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
                    };
                    panel.Children.Add(button);
                }

                Content = panel;

                if (seconds > 0)
                {
                    _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                    _timer.Tick += (_, _) => Close();
                    Loaded += (_, _) => _timer.Start();
                    Closed += (_, _) => _timer.Stop();
                }
            }
        }
    }
}
