/*
 * Extends a text box so that typing after an unclosed '[' opens a popup table of placeholder
 * suggestions from Catalog, filtered on the text between that bracket and the caret. Text,
 * selection and catalog changes all lead to UpdateSuggestions, which calls TryGetFragment. That
 * method stores the bracket position and the replacement end in fields that Insert reuses, so a
 * fragment lookup must come before every insertion. While the popup is open, keys move through or
 * pick suggestions, and a mouse press on a row inserts it. An adorner is attached on load, removed
 * on unload and redrawn on text, scroll or catalog changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.UI.Adorners;
using Ctrl = System.Windows.Controls.Control;

namespace SOLRONIX.UI.UserControls
{
    /// <summary>
    /// The popup and its list are built in code, and the text box keeps keyboard focus the whole
    /// time the popup is open.
    /// </summary>
    public class ParameterTextBox : TextBox
    {
        /// <summary>
        /// Defaults to ParameterPlaceholderCatalog.Empty. Replacing the catalog redraws the adorner
        /// and filters the suggestions again.
        /// </summary>
        public static readonly DependencyProperty CatalogProperty = DependencyProperty.Register(
            nameof(Catalog), typeof(ParameterPlaceholderCatalog), typeof(ParameterTextBox),
            new FrameworkPropertyMetadata(ParameterPlaceholderCatalog.Empty, OnCatalogChanged));

        /// <summary>
        /// Suggestion rows. The list is never focusable, so focus stays in the text box while
        /// OnPreviewKeyDown drives the selection.
        /// </summary>
        private readonly ListBox _list;
        private readonly Popup _popup;
        /// <summary>
        /// Shown in place of the list when no suggestion matches the fragment.
        /// </summary>
        private readonly TextBlock _empty;
        /// <summary>
        /// Created on first load and removed on unload. It is null while the control is not loaded
        /// or when no adorner layer exists, which is why every call on it is null-conditional.
        /// </summary>
        private ParameterTokenAdorner _adorner;
        private AdornerLayer _adornerLayer;
        /// <summary>
        /// The window whose deactivation or move closes the popup. It is kept so the same handlers
        /// can be detached on unload.
        /// </summary>
        private Window _owner;
        /// <summary>
        /// Index of the '[' that starts the fragment being completed. TryGetFragment writes it and
        /// Insert reads it; it is -1 before any lookup.
        /// </summary>
        private int _openingBracket = -1;
        /// <summary>
        /// True while Insert edits the text, so the text and selection changes it causes do not
        /// reopen the popup through UpdateSuggestions.
        /// </summary>
        private bool _inserting;
        /// <summary>
        /// Exclusive end of the text that Insert replaces: just past a ']' that closes the
        /// fragment, or else the caret position.
        /// </summary>
        private int _replacementEnd;

        public ParameterPlaceholderCatalog Catalog
        {
            get { return (ParameterPlaceholderCatalog)GetValue(CatalogProperty); }
            set { SetValue(CatalogProperty, value); }
        }

        /// <summary>
        /// Sets a flat single-line look. The list, the no-matches message and the keys hint are
        /// stacked under a header whose columns are fixed width.
        /// </summary>
        public ParameterTextBox()
        {
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
            Padding = new Thickness(2, 0, 2, 0);
            VerticalContentAlignment = VerticalAlignment.Center;
            AcceptsReturn = AcceptsTab = false;
            TextWrapping = TextWrapping.NoWrap;
            SpellCheck.SetIsEnabled(this, false);
            ToolTip = LocalizationService.GetString("Placeholder_Help");

            // The template holds only the PART_ContentHost scroll viewer that a TextBox needs to
            // host its text. Horizontal scrolling still works with its bar hidden, so scroll
            // changes must redraw the adorner.
            var template = new ControlTemplate(typeof(ParameterTextBox));
            var content = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            content.SetValue(FocusableProperty, false);
            content.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            content.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            template.VisualTree = content;
            Template = template;

            _list = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                MaxHeight = 230,
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = CreateSuggestionTemplate()
            };
            // Items are not focusable either. Clicking a row or using the arrow keys therefore
            // never takes focus away from the text box, which would close the popup through
            // OnLostKeyboardFocus.
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(FocusableProperty, false));
            itemStyle.Setters.Add(new Setter(Ctrl.PaddingProperty, new Thickness(4, 3, 4, 3)));
            _list.ItemContainerStyle = itemStyle;
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

            // Handled in the preview stage so that a press on a row inserts that suggestion
            // directly.
            _list.PreviewMouseLeftButtonDown += OnSuggestionMouseDown;
            _empty = new TextBlock
            {
                Text = LocalizationService.GetString("Placeholder_NoMatches"),
                Margin = new Thickness(8),
                Foreground = Brushes.DimGray,
                Visibility = Visibility.Collapsed
            };

            // The header widths 175, 165 and 80 match the cell widths in CreateSuggestionTemplate,
            // so the headings line up with the values.
            var table = new StackPanel();
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 5, 6, 5) };
            header.Children.Add(Header("Placeholder_Name", 175));
            header.Children.Add(Header("Placeholder_Value", 165));
            header.Children.Add(Header("Placeholder_Scope", 80));
            table.Children.Add(header);
            table.Children.Add(_list);
            table.Children.Add(_empty);
            table.Children.Add(new TextBlock
            {
                Text = LocalizationService.GetString("Placeholder_Keys"),
                Margin = new Thickness(8, 4, 8, 6),
                FontSize = 11,
                Foreground = Brushes.DimGray,
                TextWrapping = TextWrapping.Wrap
            });

            // With StaysOpen true, the popup does not close by itself on outside clicks. It is
            // closed explicitly on Escape, focus loss, hiding, unload, and deactivation or move of
            // the owner window. It is not focusable, so opening it leaves focus in the text box.
            _popup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Bottom,
                StaysOpen = true,
                AllowsTransparency = true,
                Focusable = false,
                Child = new Border
                {
                    Width = 440,
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(160, 169, 180)),
                    BorderThickness = new Thickness(1),
                    Child = table
                }
            };

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
            // ScrollChanged bubbles up from the template's scroll viewer. Handling it here keeps
            // the adorner aligned with the text after a horizontal scroll.
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        }

        private static TextBlock Header(string key, double width)
        {
            return new TextBlock { Text = LocalizationService.GetString(key), Width = width, FontWeight = FontWeights.SemiBold };
        }

        /// <summary>
        /// Builds one row as three fixed-width, ellipsis-trimmed cells bound to Name, DisplayValue
        /// and Scope of each suggestion. The Scope cell also takes its foreground from ScopeColor.
        /// </summary>
        private static DataTemplate CreateSuggestionTemplate()
        {
            var factory = new FrameworkElementFactory(typeof(StackPanel));
            factory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            foreach (var column in new[]
                     {
                         new { Path = "Name", Width = 175.0 },
                         new { Path = "DisplayValue", Width = 165.0 },
                         new { Path = "Scope", Width = 80.0 }
                     })
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(column.Path));

                // Values longer than the column stay readable in the tooltip.
                text.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(column.Path));

                text.SetValue(FrameworkElement.WidthProperty, column.Width);
                text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
                if (column.Path == "Scope")
                {
                    text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("ScopeColor"));
                }
                factory.AppendChild(text);
            }
            return new DataTemplate { VisualTree = factory };
        }

        private static void OnCatalogChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (ParameterTextBox)d;
            box._adorner?.InvalidateVisual();
            box.UpdateSuggestions();
        }

        /// <summary>
        /// The window and the adorner layer are only available once the control is in the visual
        /// tree, so they are looked up here and not in the constructor. The null check on _adorner
        /// stops a second adorner from being added.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _owner = Window.GetWindow(this);
            if (_owner != null)
            {
                _owner.Deactivated += ClosePopup;
                _owner.LocationChanged += ClosePopup;
            }
            _adornerLayer = AdornerLayer.GetAdornerLayer(this);
            if (_adornerLayer != null && _adorner == null)
            {
                _adorner = new ParameterTokenAdorner(this);
                _adornerLayer.Add(_adorner);
            }
        }

        /// <summary>
        /// Undoes everything OnLoaded set up, so the control holds no handlers on a window it has
        /// left, and the next Loaded creates a fresh adorner.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_owner != null)
            {
                _owner.Deactivated -= ClosePopup;
                _owner.LocationChanged -= ClosePopup;
                _owner = null;
            }
            _popup.IsOpen = false;
            if (_adorner != null) _adornerLayer?.Remove(_adorner);
            _adorner = null;
            _adornerLayer = null;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible) _popup.IsOpen = false;
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            _adorner?.InvalidateVisual();
        }

        private void ClosePopup(object sender, EventArgs e)
        {
            _popup.IsOpen = false;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            _adorner?.InvalidateVisual();
            UpdateSuggestions();
        }

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateSuggestions();
        }

        /// <summary>
        /// Any loss of focus closes the popup, whatever the reason.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            _popup.IsOpen = false;
        }

        /// <summary>
        /// Keys are intercepted only while the popup is open. Escape closes it. Tab, Down and Up
        /// move the selection with wraparound; Shift+Tab and Up move backwards. Return inserts the
        /// selected row and is consumed even when nothing is selected. With an empty list, Tab, Up
        /// and Down close the popup and fall through to normal handling, so Tab then moves focus.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (_popup.IsOpen)
            {
                if (e.Key == Key.Escape)
                {
                    _popup.IsOpen = false;
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Tab || e.Key == Key.Down || e.Key == Key.Up)
                {
                    if (_list.Items.Count > 0)
                    {
                        int step = e.Key == Key.Up || (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? -1 : 1;
                        // Adding Count keeps the value non-negative before the modulo. With 3
                        // items at index 0, Up gives (0 - 1 + 3) % 3 = 2, the last row. From -1
                        // (nothing selected), Down gives 0.
                        _list.SelectedIndex = (_list.SelectedIndex + step + _list.Items.Count) % _list.Items.Count;
                        _list.ScrollIntoView(_list.SelectedItem);
                        e.Handled = true;
                        return;
                    }
                    _popup.IsOpen = false;
                }
                else if (e.Key == Key.Return)
                {
                    var suggestion = _list.SelectedItem as ParameterSuggestion;
                    if (suggestion != null) Insert(suggestion);
                    e.Handled = true;
                    return;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Maps the pressed element to its ListBoxItem container. A press inside the list that is
        /// not on an item finds no suggestion and is left to the list.
        /// </summary>
        private void OnSuggestionMouseDown(object sender, MouseButtonEventArgs e)
        {
            var dependency = e.OriginalSource as DependencyObject;
            var item = ItemsControl.ContainerFromElement(_list, dependency) as ListBoxItem;
            var suggestion = item?.Content as ParameterSuggestion;
            if (suggestion == null) return;
            e.Handled = true;
            Insert(suggestion);
        }

        /// <summary>
        /// The popup stays closed unless the box has keyboard focus, no text is selected and the
        /// caret sits in an open bracket fragment. Otherwise the suggestions are filtered, the
        /// previous selection is kept if it still matches or the first row is picked, and either
        /// the list or the no-matches message is shown.
        /// </summary>
        private void UpdateSuggestions()
        {
            // Guards against calls that arrive before the popup field is assigned, and against the
            // changes that Insert itself makes.
            if (_popup == null || _inserting) return;

            string query;
            if (!IsKeyboardFocused || SelectionLength != 0 || !TryGetFragment(out query))
            {
                _popup.IsOpen = false;
                return;
            }

            // Name and token both match the typed fragment.
            var suggestions = (Catalog ?? ParameterPlaceholderCatalog.Empty).Suggestions
                .Where(p => p.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            p.Token.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // The selection survives filtering when the same suggestion is still in the new list,
            // as judged by Contains.
            var selected = _list.SelectedItem as ParameterSuggestion;
            _list.ItemsSource = suggestions;
            _list.SelectedItem = selected != null && suggestions.Contains(selected)
                ? selected
                : suggestions.FirstOrDefault();
            _empty.Visibility = suggestions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            _list.Visibility = suggestions.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // The popup opens even with zero matches, so that the no-matches message is seen.
            _popup.IsOpen = true;
            if (_list.SelectedItem != null) _list.ScrollIntoView(_list.SelectedItem);
        }

        /// <summary>
        /// The fragment is the text between the last '[' before the caret and the caret, provided
        /// no ']' and no line break lie between them. For 'a[wid' with the caret at 5, the bracket
        /// index is 1 and the query is 'wid'. For 'a[x]b' with the caret at 5 the lookup fails,
        /// because the ']' at 3 comes after the '[' at 1. As side effects, it sets _openingBracket
        /// and _replacementEnd.
        /// </summary>
        private bool TryGetFragment(out string query)
        {
            query = null;
            string text = Text ?? string.Empty;
            int caret = Math.Min(CaretIndex, text.Length);
            // With the caret at 0 there is no character before it, and the searches below would
            // get a start index of -1.
            if (caret == 0) return false;

            _openingBracket = text.LastIndexOf('[', caret - 1);
            if (_openingBracket < 0 || text.LastIndexOf(']', caret - 1) > _openingBracket)
            {
                return false;
            }

            query = text.Substring(_openingBracket + 1, caret - _openingBracket - 1);
            if (query.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;

            // A ']' after the caret that comes before any later '[' closes this fragment, so it is
            // replaced too. In 'x[wi]y' with the caret at 4, the ']' at 4 gives a replacement end
            // of 5 and '[wi]' is replaced whole. In 'x[wi [z]' the next '[' comes first, so the
            // replacement stops at the caret.
            int closing = text.IndexOf(']', caret);
            int nextOpening = text.IndexOf('[', caret);
            _replacementEnd = closing >= 0 && (nextOpening < 0 || closing < nextOpening) ? closing + 1 : caret;
            return true;
        }

        /// <summary>
        /// Calls TryGetFragment again so the stored positions match the current text. It then
        /// replaces the span from the '[' to the replacement end with '[Token]' inside one
        /// BeginChange/EndChange block, and puts the caret after it.
        /// </summary>
        private void Insert(ParameterSuggestion suggestion)
        {
            string fragment;
            if (!TryGetFragment(out fragment)) return;

            string inserted = "[" + suggestion.Token + "]";
            // Suppresses UpdateSuggestions during the edits and the Focus call. The outer finally
            // clears the flag even if an edit throws.
            _inserting = true;
            try
            {
                BeginChange();
                try
                {
                    Select(_openingBracket, _replacementEnd - _openingBracket);
                    SelectedText = inserted;
                    // With the '[' at 1 and Token 'Width', the inserted '[Width]' is 7 characters
                    // long, so the caret ends at 8.
                    Select(_openingBracket + inserted.Length, 0);
                }
                finally { EndChange(); }
                _popup.IsOpen = false;
                Focus();
            }
            finally { _inserting = false; }
            // The text now holds a completed token, so the adorner is redrawn after the flag is
            // cleared.
            _adorner?.InvalidateVisual();
        }
    }
}
