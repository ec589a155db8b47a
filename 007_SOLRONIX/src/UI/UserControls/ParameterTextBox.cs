/*
 * Extends a single-line TextBox so that, while the caret sits after an unclosed '[', a popup lists
 * catalog suggestions whose name or token contains the typed fragment, and Enter or a click
 * replaces the bracketed fragment with "[token]". Text, selection, catalog and focus changes all
 * lead to UpdateSuggestions, which calls TryGetFragment. That method also records _openingBracket
 * and _replacementEnd for Insert, so a fragment check must come before each replacement.
 * OnPreviewKeyDown takes navigation keys before the base TextBox sees them. An adorner added on
 * load and removed on unload is repainted on text, scroll, catalog and insertion changes.
 */
using System;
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

namespace SOLRONIX.UI.UserControls;

public class ParameterTextBox : TextBox
{
  /// <summary>
  /// Defaults to ParameterPlaceholderCatalog.Empty; replacing the catalog repaints the adorner and
  /// refreshes the suggestion list through OnCatalogChanged.
  /// </summary>
  public static readonly DependencyProperty CatalogProperty = DependencyProperty.Register(
    nameof(Catalog),
    typeof(ParameterPlaceholderCatalog),
    typeof(ParameterTextBox),
    new FrameworkPropertyMetadata(
      ParameterPlaceholderCatalog.Empty,
      OnCatalogChanged));

  private readonly ListBox _list;
  private readonly Popup _popup;
  private readonly TextBlock _empty;
  private ParameterTokenAdorner? _adorner;
  private AdornerLayer? _adornerLayer;
  private Window? _owner;
  /// <summary>
  /// Set for the duration of Insert so that the text and selection changes it makes do not re-run
  /// UpdateSuggestions and reopen the popup.
  /// </summary>
  private bool _inserting;
  /// <summary>
  /// Written by every TryGetFragment call that gets past the empty-caret check, including failing
  /// ones; Insert reads it only right after a successful call.
  /// </summary>
  private int _openingBracket = -1;
  /// <summary>
  /// Exclusive end of the range Insert replaces: either just past a closing ']' that comes before
  /// any later '[', or the caret itself.
  /// </summary>
  private int _replacementEnd;

  public ParameterPlaceholderCatalog Catalog
  {
    get => (ParameterPlaceholderCatalog)GetValue(CatalogProperty);
    set => SetValue(CatalogProperty, value);
  }

  public ParameterTextBox()
  {
    BorderThickness = new Thickness(0);
    Background = Brushes.Transparent;
    Padding = new Thickness(2, 0, 2, 0);
    VerticalContentAlignment = VerticalAlignment.Center;
    AcceptsReturn = false;
    AcceptsTab = false;
    TextWrapping = TextWrapping.NoWrap;
    SpellCheck.SetIsEnabled(this, false);
    ToolTip = LocalizationService.GetString("Placeholder_Help");

    // The template holds only a ScrollViewer named PART_ContentHost, which TextBox needs to host
    // its text; the horizontal bar is hidden rather than disabled, so the text can still scroll,
    // and OnScrollChanged repaints the adorner when it does.
    var template = new ControlTemplate(typeof(ParameterTextBox));
    var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
    host.SetValue(Control.FocusableProperty, false);
    host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
    host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
    template.VisualTree = host;
    Template = template;

    // The list and its items are not focusable, so keyboard focus stays in the text box while the
    // popup is open; otherwise OnLostKeyboardFocus would close the popup.
    _list = new ListBox
    {
      BorderThickness = new Thickness(0),
      Background = Brushes.White,
      MaxHeight = 230,
      Focusable = false,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
      ItemTemplate = CreateSuggestionTemplate()
    };
    var itemStyle = new Style(typeof(ListBoxItem));
    itemStyle.Setters.Add(new Setter(Control.FocusableProperty, false));
    itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 3, 4, 3)));
    _list.ItemContainerStyle = itemStyle;
    ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
    // A preview (tunnelling) handler, so a click is taken and marked handled before the ListBox's
    // own mouse handling runs.
    _list.PreviewMouseLeftButtonDown += OnSuggestionMouseDown;

    _empty = new TextBlock
    {
      Text = LocalizationService.GetString("Placeholder_NoMatches"),
      Margin = new Thickness(8),
      Foreground = Brushes.DimGray,
      Visibility = Visibility.Collapsed
    };

    // Popup layout: a header row whose widths (175, 165, 80) match the columns in
    // CreateSuggestionTemplate, then either the list or the no-matches text, then a wrapped key
    // hint.
    var root = new StackPanel();
    var header = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(6, 5, 6, 5)
    };
    header.Children.Add(Header("Placeholder_Name", 175));
    header.Children.Add(Header("Placeholder_Value", 165));
    header.Children.Add(Header("Placeholder_Scope", 80));
    root.Children.Add(header);
    root.Children.Add(_list);
    root.Children.Add(_empty);
    root.Children.Add(new TextBlock
    {
      Text = LocalizationService.GetString("Placeholder_Keys"),
      Margin = new Thickness(8, 4, 8, 6),
      FontSize = 11,
      Foreground = Brushes.DimGray,
      TextWrapping = TextWrapping.Wrap
    });
    // StaysOpen is true, so the popup closes only where this class sets IsOpen to false: focus
    // loss, Escape, owner deactivation or move, hiding, unloading, insertion, or a caret outside a
    // fragment.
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
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xA0, 0xA9, 0xB4)),
        BorderThickness = new Thickness(1),
        Child = root
      }
    };

    Loaded += OnLoaded;
    Unloaded += OnUnloaded;
    IsVisibleChanged += OnIsVisibleChanged;
    AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
  }

  private static TextBlock Header(string key, double width) => new()
  {
    Text = LocalizationService.GetString(key),
    Width = width,
    FontWeight = FontWeights.SemiBold
  };

  /// <summary>
  /// Each row has three fixed-width TextBlocks, trimmed with an ellipsis and bound to Name,
  /// DisplayValue and Scope; each cell also shows its full text as a tooltip, and the Scope cell
  /// takes its colour from ScopeColor.
  /// </summary>
  private static DataTemplate CreateSuggestionTemplate()
  {
    var panel = new FrameworkElementFactory(typeof(StackPanel));
    panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
    foreach ((var path, var width) in new[]
    {
      (nameof(ParameterSuggestion.Name), 175d),
      (nameof(ParameterSuggestion.DisplayValue), 165d),
      (nameof(ParameterSuggestion.Scope), 80d)
    })
    {
      var text = new FrameworkElementFactory(typeof(TextBlock));
      text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(path));
      text.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(path));
      text.SetValue(WidthProperty, width);
      text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
      if (path == nameof(ParameterSuggestion.Scope))
      {
        text.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(ParameterSuggestion.ScopeColor)));
      }
      panel.AppendChild(text);
    }
    return new DataTemplate { VisualTree = panel };
  }

  private void UpdateSuggestions()
  {
    if (_popup == null || _inserting) return;
    // The popup shows only for a focused box with no selected text and a caret inside an open
    // bracket.
    if (!IsKeyboardFocused || SelectionLength != 0 || !TryGetFragment(out var query))
    {
      _popup.IsOpen = false;
      return;
    }
    // Case-insensitive substring match on name or token; an empty query (caret right after '[')
    // matches every suggestion, so typing "[" alone lists the whole catalog.
    var matches = (Catalog ?? ParameterPlaceholderCatalog.Empty).Suggestions
      .Where(p => p.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
        p.Token.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
      .ToList();
    var selected = _list.SelectedItem as ParameterSuggestion;
    _list.ItemsSource = matches;
    // Keeps the previous selection when it survives the new filter, so the position chosen with
    // Up/Down is not lost while typing; otherwise the first match is selected, or nothing when
    // there are no matches.
    _list.SelectedItem = selected is not null && matches.Contains(selected) ? selected : matches.FirstOrDefault();
    _empty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    _list.Visibility = matches.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    _popup.IsOpen = true;
    if (_list.SelectedItem != null) _list.ScrollIntoView(_list.SelectedItem);
  }

  private bool TryGetFragment(out string query)
  {
    query = null!;
    string text = base.Text ?? string.Empty;
    int caret = Math.Min(CaretIndex, text.Length);
    if (caret == 0) return false;
    // Example: text "A [Lev] B" with caret 6 (after 'v'): the last '[' before the caret is at 2
    // and no ']' lies between, so query is "Lev"; the ']' at 6 comes before any later '[', so
    // _replacementEnd is 7 and Insert replaces "[Lev]".
    _openingBracket = text.LastIndexOf('[', caret - 1);
    // A ']' between the last '[' and the caret means that bracket is already closed, so there is
    // no open fragment.
    if (_openingBracket < 0 || text.LastIndexOf(']', caret - 1) > _openingBracket) return false;
    query = text.Substring(_openingBracket + 1, caret - _openingBracket - 1);
    // A fragment that spans a line break is not treated as a placeholder.
    if (query.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
    int closing = text.IndexOf(']', caret);
    int nextOpening = text.IndexOf('[', caret);
    // If another '[' comes before the next ']', that ']' belongs to a later token, so only the
    // text up to the caret is replaced.
    _replacementEnd = closing >= 0 && (nextOpening < 0 || closing < nextOpening) ? closing + 1 : caret;
    return true;
  }

  private void Insert(ParameterSuggestion suggestion)
  {
    // Bounds are recomputed from the current text and caret; if the caret is no longer inside a
    // fragment, nothing is inserted.
    if (!TryGetFragment(out _)) return;
    var replacement = "[" + suggestion.Token + "]";
    _inserting = true;
    try
    {
      // BeginChange and EndChange wrap the select-and-replace in one change block, and the finally
      // makes sure the block is closed even if the edit throws.
      BeginChange();
      try
      {
        Select(_openingBracket, _replacementEnd - _openingBracket);
        SelectedText = replacement;
        // Puts the caret just after the inserted ']', so the next TryGetFragment sees a closed
        // bracket and the popup stays shut.
        Select(_openingBracket + replacement.Length, 0);
      }
      finally
      {
        EndChange();
      }
      _popup.IsOpen = false;
      Focus();
    }
    finally
    {
      _inserting = false;
    }
    _adorner?.InvalidateVisual();
  }

  private static void OnCatalogChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    var control = (ParameterTextBox)d;
    control._adorner?.InvalidateVisual();
    control.UpdateSuggestions();
  }

  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    // Deactivating or moving the owner window closes the popup, which is positioned on screen
    // separately from the window and would otherwise be left behind.
    _owner = Window.GetWindow(this);
    if (_owner != null)
    {
      _owner.Deactivated += ClosePopup;
      _owner.LocationChanged += ClosePopup;
    }
    _adornerLayer = AdornerLayer.GetAdornerLayer(this);
    // The null check keeps a repeated Loaded event from adding a second adorner.
    if (_adornerLayer != null && _adorner == null)
    {
      _adorner = new ParameterTokenAdorner(this);
      _adornerLayer.Add(_adorner);
    }
  }

  private void OnUnloaded(object sender, RoutedEventArgs e)
  {
    if (_owner != null)
    {
      _owner.Deactivated -= ClosePopup;
      _owner.LocationChanged -= ClosePopup;
      _owner = null;
    }
    _popup.IsOpen = false;
    // Releases the window handlers and the adorner, so a later Loaded event, possibly under
    // another window, attaches them again.
    if (_adorner != null) _adornerLayer?.Remove(_adorner);
    _adorner = null;
    _adornerLayer = null;
  }

  private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
  {
    if (!IsVisible) _popup.IsOpen = false;
  }

  private void OnScrollChanged(object sender, ScrollChangedEventArgs e) => _adorner?.InvalidateVisual();

  private void ClosePopup(object? sender, EventArgs e) => _popup.IsOpen = false;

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

  protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
  {
    base.OnLostKeyboardFocus(e);
    _popup.IsOpen = false;
  }

  protected override void OnPreviewKeyDown(KeyEventArgs e)
  {
    // Keys are intercepted only while the popup is open; otherwise every key goes straight to the
    // base TextBox.
    if (_popup.IsOpen)
    {
      switch (e.Key)
      {
        case Key.Escape:
          _popup.IsOpen = false;
          e.Handled = true;
          return;
        case Key.Down:
        case Key.Up:
        case Key.Tab:
          if (_list.Items.Count > 0)
          {
            // Up and Shift+Tab step back, Down and Tab step forward, wrapping at both ends.
            // Example: with 3 items at index 0, Up gives (0 - 1 + 3) % 3 = 2.
            int delta = e.Key == Key.Up || (e.Key == Key.Tab && (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) ? -1 : 1;
            _list.SelectedIndex = (_list.SelectedIndex + delta + _list.Items.Count) % _list.Items.Count;
            _list.ScrollIntoView(_list.SelectedItem);
            e.Handled = true;
            return;
          }
          // With no matches these keys close the popup and fall through to base handling, so Tab
          // can still move focus.
          _popup.IsOpen = false;
          break;
        case Key.Enter:
          // Enter is consumed even when nothing is selected, so it never reaches the base TextBox
          // while the popup is open.
          if (_list.SelectedItem is ParameterSuggestion suggestion) Insert(suggestion);
          e.Handled = true;
          return;
      }
    }
    base.OnPreviewKeyDown(e);
  }

  private void OnSuggestionMouseDown(object sender, MouseButtonEventArgs e)
  {
    if (e.OriginalSource is not DependencyObject source) return;
    // ContainerFromElement walks up from the clicked element to its ListBoxItem; clicks on the
    // list outside any item are ignored.
    var item = ItemsControl.ContainerFromElement(_list, source) as ListBoxItem;
    if (item?.Content is not ParameterSuggestion suggestion) return;
    e.Handled = true;
    Insert(suggestion);
  }
}
