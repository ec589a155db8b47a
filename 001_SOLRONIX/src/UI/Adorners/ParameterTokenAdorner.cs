/*
 * Draws an overlay on a ParameterTextBox that marks each bracketed token with a light rounded
 * background and a bottom line. The color depends on whether the token is closed and on what the
 * editor's Catalog finds for its inner name. Tokens are found again from the current text on every
 * render, and the overlay takes no mouse input.
 */
namespace SOLRONIX.UI.Adorners;

using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.UI.UserControls;

internal sealed class ParameterTokenAdorner : Adorner
{
    /// <summary>
    /// Matches '[' followed by any run of characters other than brackets and line breaks, with an
    /// optional ']'. In "[Name] [Foo" this gives the closed "[Name]" and the unclosed "[Foo".
    /// </summary>
    private static readonly Regex Tokens = new(@"\[[^\[\]\r\n]*\]?");
    private readonly ParameterTextBox _editor;

    public ParameterTokenAdorner(ParameterTextBox editor)
        : base(editor)
    {
        _editor = editor;
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (!_editor.IsVisible || !_editor.IsArrangeValid)
            return;

        drawing.PushClip(new RectangleGeometry(new Rect(_editor.RenderSize)));
        foreach (Match hit in Tokens.Matches(_editor.Text ?? string.Empty))
        {
            var closed = hit.Value.EndsWith("]", StringComparison.Ordinal);
            // Substring drops both brackets, so "[Name]" looks up "Name". Without a Catalog, every
            // closed token counts as unknown.
            var suggestion = closed ? _editor.Catalog?.Find(hit.Value.Substring(1, hit.Length - 2)) : null;
            var accent = !closed
                ? Color.FromRgb(172, 113, 18)
                : suggestion == null
                    ? Color.FromRgb(190, 52, 52)
                    : suggestion.IsType ? Color.FromRgb(117, 68, 160) : Color.FromRgb(8, 124, 131);
            // Alpha 32 of 255 tints the background lightly under the text.
            var fill = new SolidColorBrush(Color.FromArgb(32, accent.R, accent.G, accent.B));
            var border = new Pen(new SolidColorBrush(accent), 1);
            if (closed && suggestion == null)
                border.DashStyle = DashStyles.Dot;

            var start = _editor.GetRectFromCharacterIndex(hit.Index);
            // The trailing edge of the last character gives the token's right end. A token wrapped
            // over two lines fails the check below and is skipped.
            var end = _editor.GetRectFromCharacterIndex(hit.Index + hit.Length - 1, true);
            if (start.IsEmpty || end.IsEmpty || end.Right <= start.Left)
                continue;

            var area = new Rect(start.Left, start.Top, end.Right - start.Left, start.Height);
            drawing.DrawRoundedRectangle(fill, null, area, 2, 2);
            drawing.DrawLine(border, new Point(area.Left, area.Bottom - 1), new Point(area.Right, area.Bottom - 1));
        }

        // Pops the clip pushed before the loop.
        drawing.Pop();
    }
}
