/*
 * Round-trips workbooks through XlsxFile. A sheet built with XlsxSheet.Set, row and column flags
 * and sheet settings is written to a memory stream and read back by XlsxFile.Read. Its package
 * parts are then opened as zip entries to check the SpreadsheetML the writer produced. The second
 * test hand-builds a package with shared strings, rich text, cached formula values and both
 * relative and absolute relationship targets to check the reader. It also checks that a non-zip
 * stream and a zip without a workbook both raise InvalidDataException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using telretia.Modules.ScheduleExcel;
using Xunit;

namespace Modules.StartPageViews.Tests
{
    public class XlsxFileTests
    {
        /// <summary>
        /// SpreadsheetML main namespace; every element lookup in the written parts must be
        /// qualified with it.
        /// </summary>
        private static readonly XNamespace M = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        /// <summary>
        /// Writes the sheet into a memory buffer and returns the whole package as bytes; ToArray
        /// copies the full buffer whatever its position.
        /// </summary>
        private static byte[] Write(XlsxSheet sheet)
        {
            using (var buffer = new MemoryStream())
            {
                XlsxFile.Write(buffer, sheet);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Opens one part of the package by its zip path and parses it as XML.
        /// </summary>
        private static XDocument Part(byte[] package, string path)
        {
            using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
            using (var stream = zip.GetEntry(path).Open())
                return XDocument.Load(stream);
        }

        [Fact]
        public void WrittenWorkbookReadsBackWithTheSameCellsAndKeepsSheetSettings()
        {
            // Cells with this style stay editable in the protected sheet and carry a custom number
            // format.
            var unlocked = new XlsxStyle(unlocked: true, numberFormat: "0.00 \"mm\"");
            // The name contains ':' and '/', which the read-back shows are removed ("Doors Level
            // 12"). AutoFilter (4, 6, 4) becomes the range A4:D6, so the values read as first row,
            // last row, last column.
            var sheet = new XlsxSheet("Doors: Level 1/2") { FrozenRows = 4, Protected = true, AutoFilter = (4, 6, 4) };
            sheet.Set(1, 1, "schedule-id");
            sheet.Set(3, 3, "Width", new XlsxStyle("FFCDEBD7", bold: true, wrap: true));
            sheet.Set(5, 1, "element-id");
            sheet.Set(5, 3, 812.5, unlocked);
            // An integer is stored as a number and reads back as the double 3.0.
            sheet.Set(5, 4, 3);
            sheet.Set(5, 5, true);
            // Tab, ampersand and angle brackets survive the round trip, but the U+0001 control
            // character is gone on reading.
            sheet.Set(6, 3, "Tab\there & <there>\u0001", unlocked);
            // A formula cell with no value; only the formula text is written.
            sheet.Set(7, 3, null, unlocked, "SUBTOTAL(9,C5:C6)");
            sheet.Row(1).Hidden = true;
            sheet.Row(5).OutlineLevel = 1;
            sheet.Row(7).Collapsed = true;
            // Hiding column 1 produces the single col element checked below.
            sheet.HiddenColumns.Add(1);

            var package = Write(sheet);
            // Read returns one entry per sheet; Single asserts the workbook has exactly one.
            var values = XlsxFile.Read(new MemoryStream(package)).Single();

            Assert.Equal("Doors Level 12", values.Name);
            Assert.Equal("schedule-id", values[1, 1]);
            Assert.Equal("Width", values[3, 3]);
            Assert.Equal(812.5, values[5, 3]);
            Assert.Equal(3.0, values[5, 4]);
            Assert.Equal(true, values[5, 5]);
            Assert.Equal("Tab\there & <there>", values[6, 3]);
            // A formula is written without a cached value, so it reads back empty.
            Assert.Null(values[7, 3]);
            // A cell never set reads as null.
            Assert.Null(values[2, 2]);

            var worksheet = Part(package, "xl/worksheets/sheet1.xml").Root;
            Assert.Equal("SUBTOTAL(9,C5:C6)", worksheet.Descendants(M + "f").Single().Value);
            Assert.Equal("A4:D6", (string)worksheet.Element(M + "autoFilter").Attribute("ref"));
            // In SpreadsheetML, autoFilter "0" on sheetProtection leaves filtering usable on the
            // protected sheet.
            Assert.Equal("0", (string)worksheet.Element(M + "sheetProtection").Attribute("autoFilter"));
            Assert.Equal("frozen", (string)worksheet.Descendants(M + "pane").Single().Attribute("state"));
            var rows = worksheet.Descendants(M + "row").ToDictionary(row => (int)row.Attribute("r"));
            Assert.Equal("1", (string)rows[1].Attribute("hidden"));
            Assert.Equal("1", (string)rows[5].Attribute("outlineLevel"));
            Assert.Equal("1", (string)rows[7].Attribute("collapsed"));
            Assert.Equal("1", (string)worksheet.Descendants(M + "col").Single().Attribute("hidden"));

            var styles = Part(package, "xl/styles.xml").Root;
            // Follows C5's style index into cellXfs, then that xf's numFmtId into numFmts, to
            // reach the unlocked flag and the format code.
            var numberCell = worksheet.Descendants(M + "c").Single(c => (string)c.Attribute("r") == "C5");
            var xf = styles.Element(M + "cellXfs").Elements(M + "xf").ElementAt((int)numberCell.Attribute("s"));
            Assert.Equal("0", (string)xf.Element(M + "protection").Attribute("locked"));
            Assert.Equal("0.00 \"mm\"", (string)styles.Descendants(M + "numFmt")
                .Single(f => (string)f.Attribute("numFmtId") == (string)xf.Attribute("numFmtId")).Attribute("formatCode"));
            var workbook = Part(package, "xl/workbook.xml").Root;
            // The defined name for the filter range quotes the cleaned sheet name because it
            // contains spaces, and uses absolute references.
            Assert.Equal("'Doors Level 12'!$A$4:$D$6", workbook.Descendants(M + "definedName").Single().Value);
        }

        [Fact]
        public void ReadsSharedStringsAndCachedFormulaValuesAndRejectsBrokenPackages()
        {
            var package = new MemoryStream();
            // leaveOpen is true so the memory stream outlives the zip and can be rewound and read.
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                void Add(string path, string text)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)))
                        writer.Write(text);
                }
                // Sheet order and names come from workbook.xml; each sheet points to its part
                // through a relationship id.
                Add("xl/workbook.xml", "<workbook xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><sheets><sheet name='A' sheetId='1' r:id='rId7'/><sheet name='B' sheetId='2' r:id='rId8'/></sheets></workbook>");
                // One target is relative to xl/, the other absolute from the package root; the
                // reader must resolve both.
                Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='rId7' Type='x' Target='worksheets/one.xml'/><Relationship Id='rId8' Type='x' Target='/xl/worksheets/two.xml'/></Relationships>");
                // Shared string 0 is plain text; string 1 is rich text whose runs "ri" and "ch"
                // read back joined as "rich".
                Add("xl/sharedStrings.xml", "<sst xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><si><t>plain</t></si><si><r><t>ri</t></r><r><t>ch</t></r></si></sst>");
                // B2 uses shared string 1. AA2 is column 27 with a cached string, and AB2 is
                // column 28 with a cached number. The second row has no r, so it follows as row 3,
                // and its cells without r fill columns 1 and 2, the boolean 0 reading as false.
                Add("xl/worksheets/one.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData><row r='2'><c r='B2' t='s'><v>1</v></c><c r='AA2' t='str'><f>A1&amp;A1</f><v>xx</v></c><c r='AB2'><f>1+1</f><v>2</v></c></row><row><c t='s'><v>0</v></c><c t='b'><v>0</v></c></row></sheetData></worksheet>");
                // A sheet with no rows reads with LastRow 0.
                Add("xl/worksheets/two.xml", "<worksheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><sheetData/></worksheet>");
            }
            package.Position = 0;

            var sheets = XlsxFile.Read(package);

            Assert.Equal(new[] { "A", "B" }, sheets.Select(s => s.Name));
            var a = sheets[0];
            Assert.Equal("rich", a[2, 2]);
            Assert.Equal("xx", a[2, 27]);
            Assert.Equal(2.0, a[2, 28]);
            Assert.Equal("plain", a[3, 1]);
            Assert.Equal(false, a[3, 2]);
            Assert.Equal(0, sheets[1].LastRow);

            // Bytes that are not a zip archive are rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => XlsxFile.Read(new MemoryStream(Encoding.ASCII.GetBytes("not a zip"))));
            var noWorkbook = new MemoryStream();
            // A valid zip with no workbook part is also rejected with InvalidDataException.
            using (var zip = new ZipArchive(noWorkbook, ZipArchiveMode.Create, true))
                zip.CreateEntry("readme.txt");
            noWorkbook.Position = 0;
            Assert.Throws<InvalidDataException>(() => XlsxFile.Read(noWorkbook));
        }
    }
}
