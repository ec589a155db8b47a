/*
 * Turns chat reply text in a Markdown-like syntax into a WPF FlowDocument whose brushes are looked
 * up from the owner element's resources. CreateDocument normalizes line endings and passes the
 * lines to AddBlocks. AddBlocks sorts consecutive lines into fenced or indented code, headings,
 * rules, quotes, lists, tables and paragraphs. Quotes and list items call AddBlocks again on their
 * own lines, and the depth counter caps how deep that can go. Paragraph, heading and cell text
 * goes through AddInlines for escapes, code spans, links, autolinks and emphasis. Only absolute
 * http or https addresses become clickable hyperlinks, which open through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using telretia.Core;

namespace telretia.Modules.Chat
{
    /// <summary>
    /// Each instance is bound to one owner element, which supplies the theme brushes, and to a base
    /// font size that the heading and code sizes are derived from.
    /// </summary>
    internal sealed class ChatMarkdown
    {
        /// <summary>
        /// Three or more backticks or tildes after at most three spaces open a fence; group 1 is
        /// the run itself, because the closing line must repeat it.
        /// </summary>
        private static readonly Regex Fence = new Regex(@"^ {0,3}(`{3,}|~{3,})(.*)$");
        /// <summary>
        /// Group 1 is the run of hashes, whose length gives the heading level. Group 2 is the text,
        /// with any closing hashes removed.
        /// </summary>
        private static readonly Regex Heading = new Regex(@"^ {0,3}(#{1,6})\s+(.+?)(?:\s+#+)?\s*$");
        /// <summary>
        /// Group 1 is the indentation, group 2 the bullet or a number of up to nine digits followed
        /// by '.' or ')', and group 3 the item text.
        /// </summary>
        private static readonly Regex ListMarker = new Regex(@"^( *)([-+*]|[0-9]{1,9}[.)])\s+(.*)$");
        /// <summary>
        /// Three or more '*', '-' or '_' characters, which may be separated by spaces, form a
        /// horizontal rule.
        /// </summary>
        private static readonly Regex Rule = new Regex(@"^ {0,3}(?:(?:\*\s*){3,}|(?:-\s*){3,}|(?:_\s*){3,})$");

        private readonly FrameworkElement _owner;
        private readonly double _fontSize;

        internal ChatMarkdown(FrameworkElement owner, double fontSize = 14)
        {
            _owner = owner;
            _fontSize = fontSize;
        }

        internal FlowDocument CreateDocument(string text, bool markdown = true)
        {
            FlowDocument document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = _fontSize,
                Foreground = Brush("Text.Primary"),
                PagePadding = new Thickness()
            };
            if (markdown)
            {
                // CRLF is replaced before lone CR, so a Windows line ending becomes exactly one
                // line break rather than two.
                string normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
                AddBlocks(document.Blocks, normalized.Split('\n'), 0);
            }
            else
            {
                // Plain mode keeps the text verbatim in a single run, including any newlines.
                document.Blocks.Add(new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness() });
            }
            return document;
        }

        private Brush Brush(string key)
        {
            // The resource is found through the owner's resource lookup, so colours follow
            // whatever theme dictionaries the owner can reach. FindResource throws if the key is
            // absent.
            return (Brush)_owner.FindResource(key);
        }

        private void AddBlocks(BlockCollection target, string[] lines, int depth)
        {
            // Past sixteen nested quotes or list items, the remaining lines are shown as raw text
            // instead of being parsed further.
            if (depth > 16)
            {
                target.Add(new Paragraph(new Run(string.Join("\n", lines))));
                return;
            }

            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    i++;
                    continue;
                }

                Match f = Fence.Match(line);
                Match h = Heading.Match(line);
                Match list = ListMarker.Match(line);
                // The order of these checks decides precedence. A fence wins over everything else,
                // and an underline line makes a heading before the rule check could treat "---" as
                // a rule.
                if (f.Success)
                {
                    string fence = f.Groups[1].Value;
                    List<string> code = new List<string>();
                    i++;
                    // The closing line must use the same fence character, with at least as many of
                    // them, and nothing but whitespace after. An unclosed fence runs to the end of
                    // the input.
                    while (i < lines.Length && !Regex.IsMatch(lines[i], "^ {0,3}" + Regex.Escape(fence[0].ToString()) + "{" + fence.Length + ",}\\s*$"))
                        code.Add(lines[i++]);
                    // The closing fence line is consumed only if one was found.
                    if (i < lines.Length) i++;
                    target.Add(CodeParagraph(string.Join("\n", code)));
                    continue;
                }
                if (h.Success)
                {
                    target.Add(HeadingParagraph(h.Groups[2].Value, h.Groups[1].Length));
                    i++;
                    continue;
                }
                if (i + 1 < lines.Length && Regex.IsMatch(lines[i + 1], "^ {0,3}(={3,}|-{3,})\\s*$"))
                {
                    // This is an underlined heading: '=' underneath gives level 1 and '-' gives
                    // level 2. Both lines are consumed.
                    target.Add(HeadingParagraph(line.Trim(), lines[i + 1].TrimStart()[0] == '=' ? 1 : 2));
                    i += 2;
                    continue;
                }
                if (Rule.IsMatch(line))
                {
                    target.Add(new Paragraph
                    {
                        BorderBrush = Brush("Border.Subtle"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Margin = new Thickness(0, 8, 0, 12)
                    });
                    i++;
                    continue;
                }
                if (line.TrimStart().StartsWith(">"))
                {
                    List<string> quote = new List<string>();
                    while (i < lines.Length && lines[i].TrimStart().StartsWith(">"))
                        quote.Add(Regex.Replace(lines[i++], @"^\s*> ?", string.Empty));
                    Section section = new Section
                    {
                        BorderBrush = Brush("Border.Subtle"),
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(12, 2, 0, 2),
                        Margin = new Thickness(0, 6, 0, 10),
                        Foreground = Brush("Text.Muted")
                    };
                    AddBlocks(section.Blocks, quote.ToArray(), depth + 1);
                    target.Add(section);
                    continue;
                }
                if (list.Success)
                {
                    target.Add(RenderList(lines, ref i, depth));
                    continue;
                }
                if (i + 1 < lines.Length && IsTableDivider(lines[i + 1]))
                {
                    target.Add(RenderTable(lines, ref i));
                    continue;
                }
                if (line.StartsWith("    ") || line.StartsWith("\t"))
                {
                    List<string> code = new List<string>();
                    while (i < lines.Length && (lines[i].StartsWith("    ") || lines[i].StartsWith("\t")))
                        code.Add(lines[i++].Substring(lines[i - 1][0] == '\t' ? 1 : 4));
                    target.Add(CodeParagraph(string.Join("\n", code)));
                    continue;
                }

                StringBuilder paragraph = new StringBuilder();
                do
                {
                    string current = lines[i++];
                    // A line ending in two spaces or a backslash keeps its newline, which
                    // AddInlines turns into a LineBreak. Other lines are joined with a single
                    // space.
                    bool hardBreak = current.EndsWith("  ") || current.EndsWith("\\");
                    paragraph.Append(hardBreak ? current.TrimEnd(' ', '\\') : current);
                    paragraph.Append(hardBreak ? "\n" : " ");
                } while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && !StartsBlock(lines, i));
                target.Add(TextParagraph(paragraph.ToString().TrimEnd()));
            }
        }

        private static bool StartsBlock(string[] lines, int i)
        {
            // These tests mirror the block checks in AddBlocks, including the look-ahead for a
            // table divider or heading underline on the following line.
            return Fence.IsMatch(lines[i]) || Heading.IsMatch(lines[i]) || ListMarker.IsMatch(lines[i]) || Rule.IsMatch(lines[i]) ||
                lines[i].TrimStart().StartsWith(">") || i + 1 < lines.Length && (IsTableDivider(lines[i + 1]) || Regex.IsMatch(lines[i + 1], "^ {0,3}(={3,}|-{3,})\\s*$"));
        }

        private Paragraph TextParagraph(string text)
        {
            Paragraph paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 10) };
            AddInlines(paragraph.Inlines, text, 0);
            return paragraph;
        }

        private Paragraph HeadingParagraph(string text, int level)
        {
            Paragraph paragraph = TextParagraph(text);
            // With the default size of 14, level 1 gives max(15, 23) = 23 and level 6 gives
            // max(15, 13) = 15, so every heading stays at least one point larger than body text.
            paragraph.FontSize = Math.Max(_fontSize + 1, _fontSize + 11 - level * 2);
            paragraph.FontWeight = FontWeights.SemiBold;
            paragraph.Margin = new Thickness(0, 12, 0, 8);
            return paragraph;
        }

        private Paragraph CodeParagraph(string text)
        {
            return new Paragraph(new Run(text))
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = _fontSize - 1,
                Background = Brush("Surface.Input"),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 10)
            };
        }

        /// <summary>
        /// Consumes consecutive items that share the first item's indentation and its kind (ordered
        /// or bulleted), and leaves index on the first line that does not belong.
        /// </summary>
        private List RenderList(string[] lines, ref int index, int depth)
        {
            Match first = ListMarker.Match(lines[index]);
            int indent = first.Groups[1].Length;
            bool ordered = char.IsDigit(first.Groups[2].Value[0]);
            List list = new List
            {
                MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                Padding = new Thickness(24, 0, 0, 0),
                Margin = new Thickness(0, 4, 0, 8)
            };
            int start;
            // An ordered list keeps its first number, so "3." starts the count at 3. Zero leaves
            // the default start.
            if (ordered && int.TryParse(first.Groups[2].Value.TrimEnd('.', ')'), out start) && start > 0)
                list.StartIndex = start;
            while (index < lines.Length)
            {
                Match m = ListMarker.Match(lines[index]);
                if (!m.Success || m.Groups[1].Length != indent || char.IsDigit(m.Groups[2].Value[0]) != ordered)
                    break;
                // This is the column where the item text begins. Up to that many leading spaces
                // are removed from continuation lines so nested content lines up for the recursive
                // parse.
                int continuation = m.Groups[3].Index;
                List<string> item = new List<string> { m.Groups[3].Value };
                index++;
                while (index < lines.Length)
                {
                    string next = lines[index];
                    Match nested = ListMarker.Match(next);
                    int leading = next.TakeWhile(c => c == ' ').Count();
                    // Another marker at the same or a smaller indentation ends this item. Deeper
                    // markers stay inside the item and become a nested list.
                    if (nested.Success && nested.Groups[1].Length <= indent) break;
                    if (string.IsNullOrWhiteSpace(next))
                    {
                        // A blank line stays inside the item only if the next line is indented
                        // past the list's indentation. Otherwise the blank line is consumed and
                        // the item ends, but a sibling marker after it still continues the same
                        // list.
                        if (index + 1 < lines.Length && lines[index + 1].TakeWhile(c => c == ' ').Count() > indent)
                        {
                            item.Add(next.Substring(Math.Min(leading, continuation)));
                            index++;
                            continue;
                        }
                        index++;
                        break;
                    }
                    // An unindented line continues the item (a lazy continuation) unless it opens
                    // a new block.
                    if (leading <= indent && StartsBlock(lines, index)) break;
                    item.Add(next.Substring(Math.Min(leading, continuation)));
                    index++;
                }
                ListItem listItem = new ListItem();
                AddBlocks(listItem.Blocks, item.ToArray(), depth + 1);
                list.ListItems.Add(listItem);
            }
            return list;
        }

        private static string[] TableCells(string line)
        {
            // Outer pipes are removed first, so "| a | b |" yields two cells. Pipes inside
            // backtick code spans do not split cells, and an escaped character is copied along
            // with its backslash.
            string trimmed = line.Trim().Trim('|');
            List<string> cells = new List<string>();
            StringBuilder current = new StringBuilder();
            bool code = false;
            for (int i = 0; i < trimmed.Length; i++)
                if (trimmed[i] == '\\' && i + 1 < trimmed.Length) current.Append(trimmed[i]).Append(trimmed[++i]);
                else {
                    if (trimmed[i] == '`') code = !code;
                    if (trimmed[i] == '|' && !code) { cells.Add(current.ToString().Trim()); current.Clear(); }
                    else current.Append(trimmed[i]);
                }
            cells.Add(current.ToString().Trim());
            return cells.ToArray();
        }

        private static bool IsTableDivider(string line)
        {
            // A divider line must contain a pipe, and every cell must be three or more dashes with
            // optional colons at either end.
            return line.Contains("|") && TableCells(line).All(cell => Regex.IsMatch(cell, @"^:?-{3,}:?$"));
        }

        private Table RenderTable(string[] lines, ref int index)
        {
            string[] header = TableCells(lines[index++]);
            string[] alignments = TableCells(lines[index++]);
            Table table = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 12) };
            // The header decides the column count. Shorter body rows are padded with empty cells,
            // and extra cells are dropped.
            foreach (string cellText in header) table.Columns.Add(new TableColumn());
            TableRowGroup group = new TableRowGroup();
            table.RowGroups.Add(group);
            bool first = true;
            string[] current = header;
            while (true)
            {
                TableRow row = new TableRow();
                if (first)
                {
                    row.FontWeight = FontWeights.SemiBold;
                    row.Background = Brush("Surface.Panel.Light");
                }
                for (int c = 0; c < header.Length; c++)
                {
                    TableCell cell = new TableCell(TextParagraph(c < current.Length ? current[c] : string.Empty))
                    {
                        BorderBrush = Brush("Border.Subtle"),
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(8, 5, 8, 5)
                    };
                    string align = c < alignments.Length ? alignments[c] : string.Empty;
                    // ":---:" centres a column, "---:" aligns it right, and anything else aligns
                    // it left.
                    cell.TextAlignment = align.EndsWith(":") ? align.StartsWith(":") ? TextAlignment.Center : TextAlignment.Right : TextAlignment.Left;
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
                first = false;
                // The table ends at the end of input, at a blank line, or at a line with no pipe.
                if (index >= lines.Length || string.IsNullOrWhiteSpace(lines[index]) || !lines[index].Contains("|")) break;
                current = TableCells(lines[index++]);
            }
            return table;
        }

        private void AddInlines(InlineCollection target, string text, int depth)
        {
            if (depth > 16)
            {
                target.Add(new Run(text));
                return;
            }
            StringBuilder literal = new StringBuilder();
            // Literal text is collected and written as one run, with HTML entities decoded at that
            // point only. Code spans and link targets are not decoded.
            Action flush = delegate {
                if (literal.Length == 0) return;
                target.Add(new Run(WebUtility.HtmlDecode(literal.ToString())));
                literal.Clear();
            };
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // A backslash before a punctuation character outputs that character literally, so
                // it cannot start emphasis or a link.
                if (c == '\\' && i + 1 < text.Length && char.IsPunctuation(text[i + 1]))
                {
                    literal.Append(text[i + 1]);
                    i += 2;
                    continue;
                }
                if (c == '\n')
                {
                    flush();
                    target.Add(new LineBreak());
                    i++;
                    continue;
                }
                if (c == '`')
                {
                    // The closing delimiter is a backtick run of the same length as the opening
                    // one, so a double-backtick span can contain single backticks. Newlines inside
                    // become spaces.
                    string delimiter = new string('`', text.Skip(i).TakeWhile(value => value == '`').Count());
                    int end = text.IndexOf(delimiter, i + delimiter.Length, StringComparison.Ordinal);
                    if (end >= 0)
                    {
                        flush();
                        target.Add(new Run(text.Substring(i + delimiter.Length, end - i - delimiter.Length).Replace('\n', ' '))
                        {
                            FontFamily = new FontFamily("Consolas"),
                            Background = Brush("Surface.Input")
                        });
                        i = end + delimiter.Length;
                        continue;
                    }
                }
                bool image = c == '!' && i + 1 < text.Length && text[i + 1] == '[';
                int labelStart = image ? i + 2 : i + 1;
                if (c == '[' || image)
                {
                    int middle = text.IndexOf("](", labelStart, StringComparison.Ordinal);
                    // FindLinkEnd balances parentheses after "](", so a target such as a page name
                    // containing "(x)" stays whole.
                    int end = middle >= 0 ? FindLinkEnd(text, middle + 2) : -1;
                    if (end >= 0)
                    {
                        flush();
                        string destination = text.Substring(middle + 2, end - middle - 2).Trim();
                        // An angle-bracket target is taken between the brackets. Otherwise only
                        // the first whitespace-separated token is used, so a trailing title is
                        // dropped.
                        string address = destination.StartsWith("<") && destination.Contains(">") ? destination.Substring(1, destination.IndexOf('>') - 1) : destination.Split(new[] { ' ', '\t', '\n' }, 2)[0];
                        // Images and targets that are not web addresses keep only their label
                        // text, inside a plain Span.
                        Span span = !image && TryGetWebUri(address, out Uri parsedUri) ? CreateLink(parsedUri) : new Span();
                        AddInlines(span.Inlines, text.Substring(labelStart, middle - labelStart), depth + 1);
                        target.Add(span);
                        i = end + 1;
                        continue;
                    }
                }
                if (c == '<' || string.Compare(text, i, "https://", 0, 8, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(text, i, "http://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    int end = c == '<' ? text.IndexOf('>', i + 1) : i;
                    if (c != '<') while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '<') end++;
                    // Trailing sentence punctuation and ')' are trimmed, so a bare address at the
                    // end of a sentence does not include the final period.
                    string candidate = end > i ? text.Substring(i + (c == '<' ? 1 : 0), end - i - (c == '<' ? 1 : 0)).TrimEnd('.', ',', ';', '!', '?', ')') : string.Empty;
                    if (TryGetWebUri(candidate, out Uri bare))
                    {
                        flush();
                        Hyperlink hyperlink = CreateLink(bare);
                        hyperlink.Inlines.Add(new Run(candidate));
                        target.Add(hyperlink);
                        // The index skips only the trimmed address and the two angle brackets; any
                        // trimmed punctuation is then read as literal text.
                        i += candidate.Length + (c == '<' ? 2 : 0);
                        continue;
                    }
                }
                // An underscore directly after a letter or digit stays literal, so identifiers
                // such as snake_case are not italicised.
                if ((c == '*' || c == '_' || c == '~') && (c != '_' || i <= 0 || !char.IsLetterOrDigit(text[i - 1])))
                {
                    // The delimiter run is capped at three for '*' and '_' and at two for '~'.
                    // "***x***" gives bold italic, "**x**" bold and "*x*" italic; a single '~'
                    // never matches.
                    int count = Math.Min(c == '~' ? 2 : 3, text.Skip(i).TakeWhile(value => value == c).Count());
                    string delimiter = new string(c, count);
                    int end = c == '~' && count < 2 ? -1 : text.IndexOf(delimiter, i + count, StringComparison.Ordinal);
                    // The span must enclose at least one character, and the text must not start
                    // with whitespace. Otherwise the marker is output as plain text.
                    if (end > i + count && !char.IsWhiteSpace(text[i + count]))
                    {
                        flush();
                        Span span = new Span();
                        if (c == '~') span.TextDecorations = TextDecorations.Strikethrough;
                        else
                        {
                            if (count >= 2) span.FontWeight = FontWeights.Bold;
                            if (count == 1 || count == 3) span.FontStyle = FontStyles.Italic;
                        }
                        AddInlines(span.Inlines, text.Substring(i + count, end - i - count), depth + 1);
                        target.Add(span);
                        i = end + count;
                        continue;
                    }
                }
                literal.Append(c);
                i++;
            }
            flush();
        }

        private static int FindLinkEnd(string text, int start)
        {
            int depth = 1;
            for (int i = start; i < text.Length; i++)
            {
                // Escaped characters are skipped so that "\)" does not close the link target.
                if (text[i] == '\\') { i++; continue; }
                if (text[i] == '(') depth++;
                if (text[i] == ')' && --depth == 0) return i;
            }
            return -1;
        }

        private static bool TryGetWebUri(string value, out Uri uri)
        {
            // Only absolute http or https URIs without user info are accepted. Everything else is
            // shown as text and never opened.
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && string.IsNullOrEmpty(uri.UserInfo);
        }

        private Hyperlink CreateLink(Uri uri)
        {
            Hyperlink hyperlink = new Hyperlink
            {
                NavigateUri = uri,
                Foreground = Brush("Accent.Background"),
                ToolTip = uri.AbsoluteUri
            };
            hyperlink.RequestNavigate += (_, e) =>
            {
                // The address opens through the shell. A failure is logged as a warning instead of
                // being raised, and the event is always marked handled.
                try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                catch (Exception exception) { Logger.Write("A chat hyperlink could not be opened.", LogLevel.Warning); Logger.Write(exception, LogLevel.Warning); }
                e.Handled = true;
            };
            return hyperlink;
        }
    }
}
