/*
 * Converts chat text into a WPF FlowDocument. CreateDocument normalises line endings and passes
 * the lines to AddBlocks, which walks them once, picks a block form for each line through a fixed
 * order of tests, and recurses into quotes and list items. Text for paragraphs, headings and table
 * cells goes through AddInlines, which scans for escapes, code spans, links, bare web addresses
 * and emphasis, and recurses into link labels and emphasis spans. Both recursions stop past depth
 * 16 and fall back to plain runs. Colours come from resources on the owner element, and links open
 * only http or https addresses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace telretia.Modules.Chat;

/// <summary>WPF-FlowDocument fuer die typischen Markdown-Formen, die LLMs erzeugen.</summary>
internal sealed class ChatMarkdown
{
    /// <summary>
    /// Group 1 keeps the exact run of backticks or tildes, so the closing fence can be matched
    /// against its character and length.
    /// </summary>
    private static readonly Regex Fence = new(@"^ {0,3}(`{3,}|~{3,})(.*)$");
    /// <summary>
    /// Group 1 gives the level by its count of hashes, and the lazy group 2 leaves out an optional
    /// closing run, so "## Title ##" yields "Title" at level 2.
    /// </summary>
    private static readonly Regex Heading = new(@"^ {0,3}(#{1,6})\s+(.+?)(?:\s+#+)?\s*$");
    /// <summary>
    /// Group 1 is the indent that RenderList compares between items, group 2 is a bullet or a
    /// number of up to nine digits followed by '.' or ')', and group 3 is the item text.
    /// </summary>
    private static readonly Regex ListMarker = new(@"^( *)([-+*]|[0-9]{1,9}[.)])\s+(.*)$");
    /// <summary>
    /// Three or more of the same character (*, - or _), with spaces allowed between them, form a
    /// rule.
    /// </summary>
    private static readonly Regex Rule = new(@"^ {0,3}(?:(?:\*\s*){3,}|(?:-\s*){3,}|(?:_\s*){3,})$");

    /// <summary>
    /// Every brush is looked up on this element while the document is built, so it must resolve all
    /// the resource keys used here.
    /// </summary>
    private readonly FrameworkElement _owner;
    private readonly double _fontSize;

    internal ChatMarkdown(FrameworkElement owner, double fontSize = 14)
    {
        _owner = owner; _fontSize = fontSize;
    }

    /// <summary>
    /// A null text is treated as empty. CRLF and lone CR become LF before the split, so every piece
    /// is a single line.
    /// </summary>
    internal FlowDocument CreateDocument(string text, bool markdown = true)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = _fontSize,
            Foreground = Brush("Text.Primary"), PagePadding = new Thickness(0)
        };
        if (markdown) AddBlocks(doc.Blocks, (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'), 0);
        else doc.Blocks.Add(new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness(0) });
        return doc;
    }

    /// <summary>
    /// FindResource throws for a key it cannot resolve, so a missing resource fails the whole
    /// build.
    /// </summary>
    private Brush Brush(string key) { return (Brush)_owner.FindResource(key)!; }

    private void AddBlocks(BlockCollection target, string[] lines, int depth)
    {
        // Past 16 levels of nested quotes or list items, the remaining lines become one plain
        // paragraph with no further parsing.
        if (depth > 16) { target.Add(new Paragraph(new Run(string.Join("\n", lines)))); return; }
        // Each branch advances i itself and consumes at least one line. Blank lines between blocks
        // are skipped.
        for (var i = 0; i < lines.Length;)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) { i++; continue; }
            // The branches test in a fixed order: fence, ATX heading, setext heading, rule, quote,
            // list, table, indented code, paragraph. Because of this order, "* * *" becomes a
            // rule, not a list, and a text line followed by "---" becomes a heading.
            Match fence = Fence.Match(line), heading = Heading.Match(line), item = ListMarker.Match(line);
            if (fence.Success)
            {
                var marker = fence.Groups[1].Value; var code = new List<string>(); i++;
                // The closing fence must use the same character and be at least as long as the
                // opening one. After a four-backtick opening, a three-backtick line stays inside
                // the code.
                var closing = "^ {0,3}" + Regex.Escape(marker[0].ToString()) + "{" + marker.Length + @",}\s*$";
                while (i < lines.Length && !Regex.IsMatch(lines[i], closing)) code.Add(lines[i++]);
                // An unclosed fence runs to the end of the input. The closing line is skipped only
                // when one was found.
                if (i < lines.Length) i++;
                target.Add(CodeParagraph(string.Join("\n", code)));
            }
            else if (heading.Success)
            {
                target.Add(HeadingParagraph(heading.Groups[2].Value, heading.Groups[1].Length)); i++;
            }
            else if (i + 1 < lines.Length && Regex.IsMatch(lines[i + 1], @"^ {0,3}(={3,}|-{3,})\s*$"))
            {
                target.Add(HeadingParagraph(line.Trim(), lines[i + 1].TrimStart()[0] == '=' ? 1 : 2)); i += 2;
            }
            else if (Rule.IsMatch(line))
            {
                target.Add(new Paragraph { BorderBrush = Brush("Border.Subtle"), BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 8, 0, 12) }); i++;
            }
            else if (line.TrimStart().StartsWith(">"))
            {
                // Consecutive > lines lose the marker and one following space, then are parsed one
                // level deeper. This way "> > x" becomes a quote nested inside a quote.
                var quote = new List<string>(); while (i < lines.Length && lines[i].TrimStart().StartsWith(">")) quote.Add(Regex.Replace(lines[i++], @"^\s*> ?", string.Empty));
                var section = new Section { BorderBrush = Brush("Border.Subtle"), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 2, 0, 2), Margin = new Thickness(0, 6, 0, 10), Foreground = Brush("Text.Muted") };
                AddBlocks(section.Blocks, quote.ToArray(), depth + 1); target.Add(section);
            }
            else if (item.Success) target.Add(RenderList(lines, ref i, depth));
            else if (i + 1 < lines.Length && IsTableDivider(lines[i + 1])) target.Add(RenderTable(lines, ref i));
            else if (line.StartsWith("    ") || line.StartsWith("\t"))
            {
                var code = new List<string>();
                // A leading tab strips one character and four spaces strip four, so both "\tx" and
                // "    x" give "x".
                while (i < lines.Length && (lines[i].StartsWith("    ") || lines[i].StartsWith("\t"))) { code.Add(lines[i].Substring(lines[i][0] == '\t' ? 1 : 4)); i++; }
                target.Add(CodeParagraph(string.Join("\n", code)));
            }
            else
            {
                // Lines are joined with spaces until a blank line or a line that StartsBlock
                // marks. A line ending in two spaces or a backslash is trimmed and followed by a
                // newline, which AddInlines turns into a LineBreak.
                var paragraph = new StringBuilder();
                do
                {
                    var current = lines[i++];
                    var hard = current.EndsWith("  ") || current.EndsWith("\\");
                    paragraph.Append(hard ? current.TrimEnd(' ', '\\') : current); paragraph.Append(hard ? "\n" : " ");
                }
                while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && !StartsBlock(lines, i));
                target.Add(TextParagraph(paragraph.ToString().TrimEnd()));
            }
        }
    }

    /// <summary>
    /// Mirrors the block tests of AddBlocks except indented code, so indented lines continue a
    /// paragraph. It also looks one line ahead, since a following divider or underline makes the
    /// current line a table header or heading.
    /// </summary>
    private static bool StartsBlock(string[] lines, int i) => Fence.IsMatch(lines[i]) || Heading.IsMatch(lines[i]) || ListMarker.IsMatch(lines[i]) || Rule.IsMatch(lines[i]) || lines[i].TrimStart().StartsWith(">") || i + 1 < lines.Length && (IsTableDivider(lines[i + 1]) || Regex.IsMatch(lines[i + 1], @"^ {0,3}(={3,}|-{3,})\s*$"));

    private Paragraph TextParagraph(string text) { var paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 10) }; AddInlines(paragraph.Inlines, text, 0); return paragraph; }
    private Paragraph HeadingParagraph(string text, int level)
    {
        var paragraph = TextParagraph(text);
        // Size falls by 2 per level but stays at least one point above body text. With 14, level 1
        // is 23, level 2 is 21 and level 6 is 15.
        paragraph.FontSize = Math.Max(_fontSize + 1, _fontSize + 11 - level * 2); paragraph.FontWeight = FontWeights.SemiBold; paragraph.Margin = new Thickness(0, 12, 0, 8);
        return paragraph;
    }
    /// <summary>
    /// Code text goes into a single Run without inline parsing, so Markdown characters inside it
    /// stay literal.
    /// </summary>
    private Paragraph CodeParagraph(string text) => new(new Run(text)) { FontFamily = new FontFamily("Consolas"), FontSize = _fontSize - 1, Background = Brush("Surface.Input"), Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 10) };

    /// <summary>
    /// Collects consecutive items that share the first item's indent and kind, bullet or number.
    /// Index is left on the first line not consumed, and a different indent or kind lets the caller
    /// start a new list.
    /// </summary>
    private List RenderList(string[] lines, ref int index, int depth)
    {
        var first = ListMarker.Match(lines[index]); var markerIndent = first.Groups[1].Length; var ordered = char.IsDigit(first.Groups[2].Value[0]);
        var list = new List { MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Padding = new Thickness(24, 0, 0, 0), Margin = new Thickness(0, 4, 0, 8) };
        // An ordered list keeps its first number, so "3." gives StartIndex 3. A start of zero
        // keeps the default.
        if (ordered && int.TryParse(first.Groups[2].Value.TrimEnd('.', ')'), out var start) && start > 0) list.StartIndex = start;
        while (index < lines.Length)
        {
            Match match = ListMarker.Match(lines[index]); if (!match.Success || match.Groups[1].Length != markerIndent || char.IsDigit(match.Groups[2].Value[0]) != ordered) break;
            // contentIndent is the column where the item text begins, 2 for "- a". Continuation
            // lines lose up to that many spaces, so "  - b" under "- a" becomes a nested "- b".
            var content = new List<string> { match.Groups[3].Value }; var contentIndent = match.Groups[3].Index; index++;
            while (index < lines.Length)
            {
                var current = lines[index]; var currentMatch = ListMarker.Match(current); var currentIndent = current.TakeWhile(c => c == ' ').Count();
                if (currentMatch.Success && currentMatch.Groups[1].Length <= markerIndent) break;
                if (string.IsNullOrWhiteSpace(current))
                {
                    // A blank line stays in the item only when the next line is indented past the
                    // marker. Otherwise it is consumed and ends the item, so items separated by
                    // blank lines still form one list.
                    if (index + 1 >= lines.Length || lines[index + 1].TakeWhile(c => c == ' ').Count() <= markerIndent) { index++; break; }
                }
                else if (currentIndent <= markerIndent && StartsBlock(lines, index)) break;
                content.Add(current.Substring(Math.Min(currentIndent, contentIndent))); index++;
            }
            var item = new ListItem(); AddBlocks(item.Blocks, content.ToArray(), depth + 1); list.ListItems.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Trims spaces and outer pipes, then splits on pipes. A backslash keeps itself and the next
    /// character in the cell, and pipes inside backticks do not split. For example, "| a | `x|y` |"
    /// gives "a" and "`x|y`".
    /// </summary>
    private static string[] TableCells(string line)
    {
        var text = line.Trim().Trim('|'); var cells = new List<string>(); var current = new StringBuilder(); var inCode = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length) current.Append(c).Append(text[++i]);
            else
            {
                if (c == '`') inCode = !inCode;
                if (c == '|' && !inCode) { cells.Add(current.ToString().Trim()); current.Clear(); }
                else current.Append(c);
            }
        }
        cells.Add(current.ToString().Trim()); return cells.ToArray();
    }
    /// <summary>
    /// Needs at least one pipe, and every cell must be three or more dashes with optional colons,
    /// as in "|:---|---:|".
    /// </summary>
    private static bool IsTableDivider(string line) => line.Contains("|") && TableCells(line).All(cell => Regex.IsMatch(cell, @"^:?-{3,}:?$"));

    private Table RenderTable(string[] lines, ref int index)
    {
        // The header fixes the column count and the divider gives each column's alignment. Both
        // lines are consumed.
        var header = TableCells(lines[index++]); var alignments = TableCells(lines[index++]);
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 12) };
        foreach (var _ in header) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup(); table.RowGroups.Add(group); var head = true; var row = header;
        while (true)
        {
            var tableRow = new TableRow();
            if (head) { tableRow.FontWeight = FontWeights.SemiBold; tableRow.Background = Brush("Surface.Panel.Light"); }
            // Rows shorter than the header get empty cells. Cells beyond the header's count are
            // dropped.
            for (var i = 0; i < header.Length; i++)
            {
                var cell = new TableCell(TextParagraph(i < row.Length ? row[i] : string.Empty)) { BorderBrush = Brush("Border.Subtle"), BorderThickness = new Thickness(0.5), Padding = new Thickness(8, 5, 8, 5) };
                var align = i < alignments.Length ? alignments[i] : string.Empty;
                // A trailing colon gives right alignment and colons on both ends give centre, so
                // ":---:" centres, "---:" aligns right and "---" stays left.
                cell.TextAlignment = align.EndsWith(":") ? align.StartsWith(":") ? TextAlignment.Center : TextAlignment.Right : TextAlignment.Left; tableRow.Cells.Add(cell);
            }
            group.Rows.Add(tableRow); head = false;
            // The table ends at the end of input, at a blank line, or at a line without a pipe.
            if (index >= lines.Length || string.IsNullOrWhiteSpace(lines[index]) || !lines[index].Contains("|")) break;
            row = TableCells(lines[index++]);
        }
        return table;
    }

    private void AddInlines(InlineCollection target, string text, int depth)
    {
        const int MaxInlineDepth = 16;
        if (depth > MaxInlineDepth) { target.Add(new Run(text)); return; }
        var literal = new StringBuilder();
        // Plain characters gather in literal and are flushed as one HTML-decoded Run before each
        // formatted inline, so "&amp;" shows as "&" outside code spans.
        void Flush() { if (literal.Length == 0) return; target.Add(new Run(WebUtility.HtmlDecode(literal.ToString()))); literal.Clear(); }
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            // A backslash before punctuation emits that character literally, so "\*" never opens
            // emphasis.
            if (c == '\\' && i + 1 < text.Length && char.IsPunctuation(text[i + 1])) { literal.Append(text[i + 1]); i += 2; continue; }
            if (c == '\n') { Flush(); target.Add(new LineBreak()); i++; continue; }
            if (c == '`')
            {
                // The span closes at the next occurrence of the same number of backticks. Newlines
                // inside become spaces, and unmatched backticks fall through as text.
                var ticks = text.Skip(i).TakeWhile(value => value == '`').Count(); var marker = new string('`', ticks); var end = text.IndexOf(marker, i + ticks, StringComparison.Ordinal);
                if (end >= 0) { Flush(); target.Add(new Run(text.Substring(i + ticks, end - i - ticks).Replace('\n', ' ')) { FontFamily = new FontFamily("Consolas"), Background = Brush("Surface.Input") }); i = end + ticks; continue; }
            }
            var image = c == '!' && i + 1 < text.Length && text[i + 1] == '['; var labelStart = image ? i + 2 : i + 1;
            if (c == '[' || image)
            {
                // The label ends at the first "](" and the destination at the parenthesis that
                // FindLinkEnd balances. Without both, the bracket stays text.
                var labelEnd = text.IndexOf("](", labelStart, StringComparison.Ordinal); var destinationEnd = labelEnd < 0 ? -1 : FindLinkEnd(text, labelEnd + 2);
                if (destinationEnd >= 0)
                {
                    Flush(); var destinationText = text.Substring(labelEnd + 2, destinationEnd - labelEnd - 2).Trim();
                    // For "<...>" the text between the brackets is used. Otherwise only the first
                    // whitespace-separated word is used, which drops any title.
                    var uri = destinationText.StartsWith("<") && destinationText.Contains(">") ? destinationText.Substring(1, destinationText.IndexOf('>') - 1) : destinationText.Split(new[] { ' ', '\t', '\n' }, 2)[0];
                    // Images and non-web destinations give a plain Span, so the label or alt text
                    // still shows but is not clickable.
                    Span link = image || !TryGetWebUri(uri, out var url) ? new Span() : CreateLink(url);
                    AddInlines(link.Inlines, text.Substring(labelStart, labelEnd - labelStart), depth + 1); target.Add(link); i = destinationEnd + 1; continue;
                }
            }
            if (c == '<' || string.Compare(text, i, "https://", 0, 8, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(text, i, "http://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // An angle-bracketed address runs to the next '>', and a bare one runs to
                // whitespace or '<'. Trailing '.', ',', ';', '!', '?' and ')' are then cut off.
                var end = c == '<' ? text.IndexOf('>', i + 1) : i; if (c != '<') while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '<') end++;
                var match = end > i ? text.Substring(i + (c == '<' ? 1 : 0), end - i - (c == '<' ? 1 : 0)).TrimEnd('.', ',', ';', '!', '?', ')') : string.Empty;
                if (TryGetWebUri(match, out var url)) { Flush(); var link = CreateLink(url); link.Inlines.Add(new Run(match)); target.Add(link); i += match.Length + (c == '<' ? 2 : 0); continue; }
            }
            // An underscore directly after a letter or digit never opens emphasis, so snake_case
            // stays intact.
            if ((c == '*' || c == '_' || c == '~') && !(c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])))
            {
                // Up to three * or _ and two ~ are taken: one means italic, two bold, three both,
                // and "~~" strike-through. A single ~ stays text. The span must be non-empty and
                // must not open on whitespace.
                var count = Math.Min(c == '~' ? 2 : 3, text.Skip(i).TakeWhile(value => value == c).Count()); var marker = new string(c, count);
                var end = c == '~' && count < 2 ? -1 : text.IndexOf(marker, i + count, StringComparison.Ordinal);
                if (end > i + count && !char.IsWhiteSpace(text[i + count]))
                {
                    Flush(); var span = new Span(); if (c == '~') span.TextDecorations = TextDecorations.Strikethrough; else { if (count >= 2) span.FontWeight = FontWeights.Bold; if (count == 1 || count == 3) span.FontStyle = FontStyles.Italic; } AddInlines(span.Inlines, text.Substring(i + count, end - i - count), depth + 1); target.Add(span); i = end + count; continue;
                }
            }
            literal.Append(c); i++;
        }
        Flush();
    }

    /// <summary>
    /// Returns the ) that balances the ( just before start, counting nested pairs and skipping
    /// escaped characters, or -1 if none. For "a(b))" from 0 the result is 4.
    /// </summary>
    private static int FindLinkEnd(string text, int start)
    {
        var depth = 1;
        for (var i = start; i < text.Length; i++)
        {
            if (text[i] == '\\') i++;
            else if (text[i] == '(') depth++; else if (text[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Accepts only absolute http or https addresses that carry no user-information part.
    /// </summary>
    private static bool TryGetWebUri(string value, out Uri uri) => Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(uri.UserInfo);

    private Hyperlink CreateLink(Uri uri)
    {
        var link = new Hyperlink { NavigateUri = uri, Foreground = Brush("Accent.Background"), ToolTip = uri.AbsoluteUri };
        // Opens the address through the shell's default handler. A failure is logged as a warning,
        // not thrown, and the event is marked handled either way.
        link.RequestNavigate += (_, e) => { try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch (Exception ex) { Core.Logger.Write("A chat hyperlink could not be opened.", Core.LogLevel.Warning); Core.Logger.Write(ex, Core.LogLevel.Warning); } e.Handled = true; };
        return link;
    }
}
