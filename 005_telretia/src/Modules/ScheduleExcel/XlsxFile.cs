/*
 * Writes one XlsxSheet as an .xlsx package and reads the cell values of every sheet of a package,
 * with the framework's zip (System.IO.Compression) and XML classes. The writer emits the parts a
 * workbook needs: content types, relationships, workbook, styles and the sheet. Strings are inline,
 * so no shared-string table is written; the reader also understands shared strings, so workbooks
 * saved by Excel read back. Formulas are written without a cached value; Excel computes them on
 * open, and the reader returns a formula cell's cached value when there is one, else null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace telretia.Modules.ScheduleExcel
{
    internal static class XlsxFile
    {
        private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private static readonly XNamespace M = MainNs;
        private static readonly XNamespace R = RelNs;
        private static readonly XNamespace P = PackageRelNs;

        /// <summary>
        /// Writes the package into the stream, which stays open.
        /// </summary>
        internal static void Write(Stream stream, XlsxSheet sheet)
        {
            var styles = new StyleTable();
            // Style 0 is the default style; every other style gets its index on first use.
            styles.Index(default(XlsxStyle));
            foreach (var cell in sheet.Rows.Values.SelectMany(row => row.Cells.Values))
                styles.Index(cell.Style);

            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                WritePart(zip, "[Content_Types].xml", ContentTypes());
                WritePart(zip, "_rels/.rels", new XElement(P + "Relationships",
                    Relationship("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml")));
                WritePart(zip, "xl/workbook.xml", Workbook(sheet));
                WritePart(zip, "xl/_rels/workbook.xml.rels", new XElement(P + "Relationships",
                    Relationship("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml"),
                    Relationship("rId2", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml")));
                WritePart(zip, "xl/styles.xml", styles.ToXml());
                WritePart(zip, "xl/worksheets/sheet1.xml", Worksheet(sheet, styles));
            }
        }

        /// <summary>
        /// Returns every sheet in workbook order with its cell values: numbers as double, booleans
        /// as bool, text as string. A broken package throws InvalidDataException, broken XML
        /// XmlException.
        /// </summary>
        internal static IReadOnlyList<XlsxSheetValues> Read(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var workbook = ReadPart(zip, "xl/workbook.xml") ?? throw new InvalidDataException("The package contains no workbook.");
                var relations = (ReadPart(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(P + "Relationship") ?? Enumerable.Empty<XElement>())
                    .ToDictionary(element => (string)element.Attribute("Id"), element => (string)element.Attribute("Target"));
                var sharedStrings = ReadPart(zip, "xl/sharedStrings.xml")?.Root?.Elements(M + "si").Select(Text).ToList() ?? new List<string>();

                var sheets = new List<XlsxSheetValues>();
                foreach (var entry in workbook.Root.Element(M + "sheets")?.Elements(M + "sheet") ?? Enumerable.Empty<XElement>())
                {
                    var id = (string)entry.Attribute(R + "id");
                    if (id == null || !relations.TryGetValue(id, out var target)) continue;
                    var path = target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : "xl/" + target;
                    var document = ReadPart(zip, path) ?? throw new InvalidDataException("The sheet part " + path + " is missing.");
                    sheets.Add(ReadSheet((string)entry.Attribute("name") ?? string.Empty, document, sharedStrings));
                }
                return sheets;
            }
        }

        private static XlsxSheetValues ReadSheet(string name, XDocument document, IList<string> sharedStrings)
        {
            var values = new XlsxSheetValues(name);
            var rowNumber = 0;
            foreach (var row in document.Root.Element(M + "sheetData")?.Elements(M + "row") ?? Enumerable.Empty<XElement>())
            {
                rowNumber = (int?)row.Attribute("r") ?? rowNumber + 1;
                var column = 0;
                foreach (var cell in row.Elements(M + "c"))
                {
                    var reference = (string)cell.Attribute("r");
                    column = reference != null ? ColumnNumber(reference) : column + 1;
                    var value = CellValue(cell, sharedStrings);
                    if (value != null) values.Set(rowNumber, column, value);
                }
            }
            return values;
        }

        private static object CellValue(XElement cell, IList<string> sharedStrings)
        {
            var type = (string)cell.Attribute("t") ?? "n";
            if (type == "inlineStr")
                return cell.Element(M + "is") is XElement inline ? Text(inline) : null;
            var raw = (string)cell.Element(M + "v");
            if (raw == null) return null;
            switch (type)
            {
                case "s":
                    var index = int.Parse(raw, CultureInfo.InvariantCulture);
                    if (index < 0 || index >= sharedStrings.Count) throw new InvalidDataException("A shared string index is out of range.");
                    return sharedStrings[index];
                case "b":
                    return raw.Trim() == "1";
                case "str":
                case "e":
                    return raw;
                default:
                    return double.Parse(raw, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The text of a string item: its t element, or the runs' t elements joined.
        /// </summary>
        private static string Text(XElement item) =>
            string.Concat(item.Descendants(M + "t").Where(t => t.Parent?.Name != M + "rPh").Select(t => t.Value));

        private static int ColumnNumber(string reference)
        {
            var column = 0;
            foreach (var c in reference)
            {
                if (c < 'A' || c > 'Z') break;
                column = column * 26 + (c - 'A' + 1);
            }
            return column;
        }

        private static XDocument ReadPart(ZipArchive zip, string path)
        {
            var entry = zip.GetEntry(path) ?? zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            using (var stream = entry.Open())
                return XDocument.Load(stream);
        }

        private static void WritePart(ZipArchive zip, string path, XElement root)
        {
            var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
            using (var stream = entry.Open())
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(writer);
        }

        private static XElement Relationship(string id, string type, string target) =>
            new XElement(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target));

        private static XElement ContentTypes()
        {
            XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
            XElement Override(string part, string type) =>
                new XElement(ct + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type));
            return new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                Override("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"),
                Override("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"));
        }

        private static XElement Workbook(XlsxSheet sheet)
        {
            var workbook = new XElement(M + "workbook", new XAttribute(XNamespace.Xmlns + "r", RelNs),
                new XElement(M + "sheets", new XElement(M + "sheet",
                    new XAttribute("name", sheet.SafeName), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1"))));
            if (sheet.AutoFilter is { } filter)
            {
                // Excel keeps the filter range as this hidden name of the sheet.
                workbook.Add(new XElement(M + "definedNames", new XElement(M + "definedName",
                    new XAttribute("name", "_xlnm._FilterDatabase"), new XAttribute("localSheetId", 0), new XAttribute("hidden", 1),
                    "'" + sheet.SafeName.Replace("'", "''") + "'!" + AbsoluteRange(filter))));
            }
            return workbook;
        }

        /// <summary>
        /// The filter spans the columns from A to its last column and its rows from the first to
        /// the last row.
        /// </summary>
        private static string FilterRange((int FirstRow, int LastRow, int LastColumn) filter) =>
            XlsxSheet.CellName(filter.FirstRow, 1) + ":" + XlsxSheet.CellName(filter.LastRow, filter.LastColumn);

        private static string AbsoluteRange((int FirstRow, int LastRow, int LastColumn) filter) =>
            "$A$" + filter.FirstRow.ToString(CultureInfo.InvariantCulture) + ":$" + XlsxSheet.ColumnName(filter.LastColumn) + "$" + filter.LastRow.ToString(CultureInfo.InvariantCulture);

        private static XElement Worksheet(XlsxSheet sheet, StyleTable styles)
        {
            var worksheet = new XElement(M + "worksheet", new XAttribute(XNamespace.Xmlns + "r", RelNs));
            // Summary rows sit below their details, as the group footers do.
            worksheet.Add(new XElement(M + "sheetPr", new XElement(M + "outlinePr", new XAttribute("summaryBelow", 1))));
            var view = new XElement(M + "sheetView", new XAttribute("workbookViewId", 0));
            if (sheet.FrozenRows > 0)
            {
                view.Add(new XElement(M + "pane",
                    new XAttribute("ySplit", sheet.FrozenRows),
                    new XAttribute("topLeftCell", XlsxSheet.CellName(sheet.FrozenRows + 1, 1)),
                    new XAttribute("activePane", "bottomLeft"),
                    new XAttribute("state", "frozen")));
            }
            worksheet.Add(new XElement(M + "sheetViews", view));
            var outline = sheet.Rows.Values.Select(row => row.OutlineLevel).DefaultIfEmpty(0).Max();
            var format = new XElement(M + "sheetFormatPr", new XAttribute("defaultRowHeight", "15"));
            if (outline > 0) format.Add(new XAttribute("outlineLevelRow", outline));
            worksheet.Add(format);
            if (sheet.HiddenColumns.Count > 0)
            {
                worksheet.Add(new XElement(M + "cols", sheet.HiddenColumns.OrderBy(column => column).Select(column =>
                    new XElement(M + "col", new XAttribute("min", column), new XAttribute("max", column),
                        new XAttribute("width", "9.140625"), new XAttribute("hidden", 1), new XAttribute("customWidth", 1)))));
            }

            var data = new XElement(M + "sheetData");
            foreach (var pair in sheet.Rows)
            {
                var row = new XElement(M + "row", new XAttribute("r", pair.Key));
                if (pair.Value.Hidden) row.Add(new XAttribute("hidden", 1));
                if (pair.Value.OutlineLevel > 0) row.Add(new XAttribute("outlineLevel", pair.Value.OutlineLevel));
                if (pair.Value.Collapsed) row.Add(new XAttribute("collapsed", 1));
                foreach (var cell in pair.Value.Cells)
                {
                    var element = Cell(XlsxSheet.CellName(pair.Key, cell.Key), cell.Value, styles.Index(cell.Value.Style));
                    if (element != null) row.Add(element);
                }
                data.Add(row);
            }
            worksheet.Add(data);

            if (sheet.Protected)
            {
                // Locked cells stay read-only; filtering stays allowed on the protected sheet
                // (0 means the action is not protected).
                worksheet.Add(new XElement(M + "sheetProtection",
                    new XAttribute("sheet", 1), new XAttribute("objects", 1), new XAttribute("scenarios", 1),
                    new XAttribute("autoFilter", 0)));
            }
            if (sheet.AutoFilter is { } filter)
                worksheet.Add(new XElement(M + "autoFilter", new XAttribute("ref", FilterRange(filter))));
            return worksheet;
        }

        private static XElement Cell(string reference, XlsxCell cell, int style)
        {
            var element = new XElement(M + "c", new XAttribute("r", reference));
            if (style != 0) element.Add(new XAttribute("s", style));
            if (cell.Formula != null)
            {
                element.Add(new XElement(M + "f", cell.Formula.TrimStart('=')));
                return element;
            }
            switch (cell.Value)
            {
                case null:
                    return style != 0 ? element : null;
                case bool flag:
                    element.Add(new XAttribute("t", "b"), new XElement(M + "v", flag ? "1" : "0"));
                    break;
                case double number when double.IsNaN(number) || double.IsInfinity(number):
                    element.Add(new XAttribute("t", "e"), new XElement(M + "v", "#NUM!"));
                    break;
                case double number:
                    element.Add(new XElement(M + "v", number.ToString("R", CultureInfo.InvariantCulture)));
                    break;
                case int integer:
                    element.Add(new XElement(M + "v", integer.ToString(CultureInfo.InvariantCulture)));
                    break;
                case long integer:
                    element.Add(new XElement(M + "v", integer.ToString(CultureInfo.InvariantCulture)));
                    break;
                default:
                    var text = Convert.ToString(cell.Value, CultureInfo.CurrentCulture) ?? string.Empty;
                    element.Add(new XAttribute("t", "inlineStr"), new XElement(M + "is", new XElement(M + "t",
                        new XAttribute(XNamespace.Xml + "space", "preserve"), RemoveInvalidXml(text))));
                    break;
            }
            return element;
        }

        /// <summary>
        /// XML 1.0 cannot carry most control characters; they are dropped from cell text.
        /// </summary>
        private static string RemoveInvalidXml(string text) =>
            text.Any(c => c < 0x20 && c != '\t' && c != '\n' && c != '\r')
                ? new string(text.Where(c => c >= 0x20 || c == '\t' || c == '\n' || c == '\r').ToArray())
                : text;

        /// <summary>
        /// Collects the distinct styles in order of first use and writes them as cell formats with
        /// their fonts, fills and custom number formats.
        /// </summary>
        private sealed class StyleTable
        {
            private readonly List<XlsxStyle> _styles = new List<XlsxStyle>();
            private readonly Dictionary<XlsxStyle, int> _indexes = new Dictionary<XlsxStyle, int>();

            internal int Index(XlsxStyle style)
            {
                if (!_indexes.TryGetValue(style, out var index))
                {
                    index = _styles.Count;
                    _styles.Add(style);
                    _indexes[style] = index;
                }
                return index;
            }

            internal XElement ToXml()
            {
                var fonts = new List<(bool, bool, string)> { (false, false, null) };
                // Excel reserves the first two fills (none and gray125).
                var fills = new List<string> { null, "gray125" };
                var formats = new List<string>();
                var xfs = new XElement(M + "cellXfs");
                foreach (var style in _styles)
                {
                    var font = (style.Bold, style.Italic, style.FontColor);
                    var fontId = fonts.IndexOf(font);
                    if (fontId < 0) { fontId = fonts.Count; fonts.Add(font); }
                    var fillId = 0;
                    if (style.Fill != null)
                    {
                        fillId = fills.IndexOf(style.Fill);
                        if (fillId < 0) { fillId = fills.Count; fills.Add(style.Fill); }
                    }
                    var formatId = 0;
                    if (style.NumberFormat != null)
                    {
                        var position = formats.IndexOf(style.NumberFormat);
                        if (position < 0) { position = formats.Count; formats.Add(style.NumberFormat); }
                        // Custom number formats start at 164.
                        formatId = 164 + position;
                    }
                    var xf = new XElement(M + "xf",
                        new XAttribute("numFmtId", formatId), new XAttribute("fontId", fontId),
                        new XAttribute("fillId", fillId), new XAttribute("borderId", 0), new XAttribute("xfId", 0));
                    if (formatId != 0) xf.Add(new XAttribute("applyNumberFormat", 1));
                    if (fontId != 0) xf.Add(new XAttribute("applyFont", 1));
                    if (fillId != 0) xf.Add(new XAttribute("applyFill", 1));
                    if (style.Wrap) xf.Add(new XAttribute("applyAlignment", 1), new XElement(M + "alignment", new XAttribute("wrapText", 1)));
                    if (style.Unlocked) xf.Add(new XAttribute("applyProtection", 1), new XElement(M + "protection", new XAttribute("locked", 0)));
                    xfs.Add(xf);
                }
                xfs.Add(new XAttribute("count", _styles.Count));

                var root = new XElement(M + "styleSheet");
                if (formats.Count > 0)
                {
                    root.Add(new XElement(M + "numFmts", new XAttribute("count", formats.Count),
                        formats.Select((code, i) => new XElement(M + "numFmt", new XAttribute("numFmtId", 164 + i), new XAttribute("formatCode", code)))));
                }
                root.Add(new XElement(M + "fonts", new XAttribute("count", fonts.Count), fonts.Select(font =>
                {
                    var element = new XElement(M + "font");
                    if (font.Item1) element.Add(new XElement(M + "b"));
                    if (font.Item2) element.Add(new XElement(M + "i"));
                    element.Add(new XElement(M + "sz", new XAttribute("val", 11)));
                    if (font.Item3 != null) element.Add(new XElement(M + "color", new XAttribute("rgb", font.Item3)));
                    element.Add(new XElement(M + "name", new XAttribute("val", "Calibri")));
                    return element;
                })));
                root.Add(new XElement(M + "fills", new XAttribute("count", fills.Count), fills.Select((fill, i) =>
                    new XElement(M + "fill", i == 0 ? new XElement(M + "patternFill", new XAttribute("patternType", "none"))
                        : i == 1 ? new XElement(M + "patternFill", new XAttribute("patternType", "gray125"))
                        : new XElement(M + "patternFill", new XAttribute("patternType", "solid"),
                            new XElement(M + "fgColor", new XAttribute("rgb", fill)), new XElement(M + "bgColor", new XAttribute("indexed", 64)))))));
                root.Add(new XElement(M + "borders", new XAttribute("count", 1),
                    new XElement(M + "border", new XElement(M + "left"), new XElement(M + "right"), new XElement(M + "top"), new XElement(M + "bottom"), new XElement(M + "diagonal"))));
                root.Add(new XElement(M + "cellStyleXfs", new XAttribute("count", 1),
                    new XElement(M + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))));
                root.Add(xfs);
                root.Add(new XElement(M + "cellStyles", new XAttribute("count", 1),
                    new XElement(M + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));
                return root;
            }
        }
    }
}
