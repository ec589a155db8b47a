/*
 * Turns a schedule view into an in-memory spreadsheet sheet in one of two ways. The formatted path
 * copies the visible text of the header and body cells row by row. The editable path reads every
 * element in the schedule and sorts the rows by the schedule's sort/group fields. An
 * EditableWriter then walks the groups recursively, writing element rows with outline levels and
 * footer rows with SUBTOTAL formulas. The writer's running row counter is shared state, so
 * WriteGroup must run before AddFilter and WriteGrandTotal.
 */
using Autodesk.Revit.DB;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using static System.Math;

namespace telretia.Modules.ScheduleExcel
{
	internal static class ScheduleExcelExport
	{
		/// <summary>
		/// ReadOnly, Editable and TypeValue are chosen per cell by whether the value can be edited
		/// and whether it comes from the element's type.
		/// </summary>
		private static readonly XlsxStyle Title = new XlsxStyle(null, true, false, null, false, null, false);

		private static readonly XlsxStyle Heading = new XlsxStyle("FFCDEBD7", true, false, null, false, null, true);

		private static readonly XlsxStyle TypeLabel = new XlsxStyle("FFF2F2F2", false, true, "FF595959", false, null, false);

		private static readonly XlsxStyle Editable = new XlsxStyle(null, false, false, null, true, null, false);

		private static readonly XlsxStyle TypeValue = new XlsxStyle(null, false, true, null, true, null, false);

		private static readonly XlsxStyle ReadOnly = new XlsxStyle("FFE7E6E6", false, false, "FF595959", true, null, false);

		private static readonly XlsxStyle Subtotal = new XlsxStyle("FFEEF8F1", true, false, null, true, null, false);

		private static readonly XlsxStyle Total = new XlsxStyle("FFB4DCC1", true, false, null, false, null, false);

		/// <summary>
		/// The Windows shell's natural string comparison, which orders embedded numbers by value,
		/// so "Level 2" sorts before "Level 10".
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		private static extern int StrCmpLogicalW(string left, string right);

		/// <summary>
		/// Sheet rows are numbered continuously across the header and body sections, starting at 1,
		/// and columns are shifted so each section's first column lands in column 1. Empty cells
		/// are skipped, but their rows still count toward rowCount.
		/// </summary>
		internal static XlsxSheet CreateFormatted(ViewSchedule schedule, ProgressDialog progress, out int rowCount)
		{
			XlsxSheet sheet = new XlsxSheet(schedule.Name);
			TableData tableData = schedule.GetTableData();
			List<(SectionType, TableSectionData)> sections = (from section in new SectionType[2]
														{
		SectionType.Header,
		SectionType.Body
														}.Select((SectionType type) => (type: type, data: tableData.GetSectionData(type)))
														where section.data != null
														select section).ToList();
			// The total row count drives the progress reports only.
			int totalRows = sections.Sum(((SectionType type, TableSectionData data) section) => section.data.NumberOfRows);
			string progressText = "ScheduleExcel_ProgressReadRows".Translate();
			int sheetRow = 0;
			foreach (var item in sections)
			{
				SectionType sectionType = item.Item1;
				TableSectionData sectionData = item.Item2;
				for (int i = sectionData.FirstRowNumber; i <= sectionData.LastRowNumber; i++)
				{
					// Progress is reported before the increment, so sheetRow is also the 1-based sheet
					// row. With a 2-row header, the first body row goes to row 3.
					progress.Report(progressText, sheetRow, totalRows);
					sheetRow++;
					for (int j = sectionData.FirstColumnNumber; j <= sectionData.LastColumnNumber; j++)
					{
						string cellText = schedule.GetCellText(sectionType, i, j);
						if (!string.IsNullOrEmpty(cellText))
						{
							sheet.Set(sheetRow, j - sectionData.FirstColumnNumber + 1, cellText, (sectionType == SectionType.Header) ? Title : default(XlsxStyle));
						}
					}
				}
			}
			rowCount = sheetRow;
			return sheet;
		}

		internal static XlsxSheet CreateEditable(Document document, ViewSchedule schedule, ProgressDialog progress, out int elementCount)
		{
			ScheduleDefinition definition = schedule.Definition;
			List<ScheduleExcelField> fields = ScheduleExcelField.Load(document, schedule);
			// Each sort/group field is mapped to its index in fields, and fields that are not
			// exported give -1 and are dropped. A footer is produced when the field shows one or
			// when the schedule is not itemized.
			List<Group> groups = (from sort in definition.GetSortGroupFields()
								  select new Group(fields.FindIndex((ScheduleExcelField field) => field.Field.FieldId == sort.FieldId), sort.SortOrder == ScheduleSortOrder.Ascending, sort.ShowFooter || !definition.IsItemized) into @group
								  where @group.Field >= 0
								  select @group).ToList();
			// Compares by each group field in order and negates the result for descending fields.
			// Rows that tie on all group fields compare as 0.
			Comparer<ElementRow> comparer = Comparer<ElementRow>.Create(delegate (ElementRow left, ElementRow right)
			{
				foreach (Group group in groups)
				{
					int comparison = CompareValues(left.Values[group.Field].Value, right.Values[group.Field].Value);
					if (comparison != 0)
					{
						return group.Ascending ? comparison : (-comparison);
					}
				}
				return 0;
			});
			// Collecting with the schedule's id limits the elements to those the view shows,
			// excluding type elements.
			IList<Element> elements = new FilteredElementCollector(document, schedule.Id).WhereElementIsNotElementType().ToElements();
			string progressText = "ScheduleExcel_ProgressReadElements".Translate();
			List<ElementRow> unsortedRows = new List<ElementRow>(elements.Count);
			foreach (Element element in elements)
			{
				progress.Report(progressText, unsortedRows.Count, elements.Count);
				unsortedRows.Add(new ElementRow(element.UniqueId, FamilyAndType(document, element), fields.Select((ScheduleExcelField field) => field.Read(element)).ToArray()));
			}
			// OrderBy is stable, so rows that tie keep the order the collector returned them in.
			List<ElementRow> rows = unsortedRows.OrderBy((ElementRow row) => row, comparer).ToList();
			elementCount = rows.Count;
			EditableWriter writer = new EditableWriter(schedule, fields, groups, !definition.IsItemized);
			writer.WriteGroup(rows, 0);
			writer.AddFilter();
			if (definition.ShowGrandTotal && rows.Count > 0)
			{
				writer.WriteGrandTotal();
			}
			return writer.Sheet;
		}

		/// <summary>
		/// Returns "Family: Type", or null when the element's type id does not resolve to an
		/// ElementType.
		/// </summary>
		private static string? FamilyAndType(Document document, Element element)
		{
			if (document.GetElement(element.GetTypeId()) is ElementType elementType)
			{
				return elementType.FamilyName + ": " + ((Element)elementType).Name;
			}
			return null;
		}

		/// <summary>
		/// Null sorts before any value. Two numbers, whether int or double, compare numerically, so
		/// int 2 vs double 10.5 gives -1. Any other pair, including a number vs a string, uses the
		/// natural string comparison in the current culture.
		/// </summary>
		private static int CompareValues(object? left, object? right)
		{
			if (left == null || right == null)
			{
				if (left != null)
				{
					return 1;
				}
				if (right != null)
				{
					return -1;
				}
				return 0;
			}
			if ((left is double || left is int) && (right is double || right is int))
			{
				return Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
			}
			return StrCmpLogicalW(Convert.ToString(left, CultureInfo.CurrentCulture), Convert.ToString(right, CultureInfo.CurrentCulture));
		}

		/// <summary>
		/// Field indexes both fields and ElementRow.Values.
		/// </summary>
		private readonly struct Group
		{
			internal int Field { get; }

			internal bool Ascending { get; }

			internal bool Footer { get; }

			internal Group(int field, bool ascending, bool footer)
			{
				Field = field;
				Ascending = ascending;
				Footer = footer;
			}
		}

		private sealed class ElementRow
		{
			internal string UniqueId { get; }

			internal string? FamilyAndType { get; }

			/// <summary>
			/// Values are aligned by index with the exported fields.
			/// </summary>
			internal ScheduleExcelValue[] Values { get; }

			internal ElementRow(string uniqueId, string? familyAndType, ScheduleExcelValue[] values)
			{
				UniqueId = uniqueId;
				FamilyAndType = familyAndType;
				Values = values;
			}
		}

		private sealed class EditableWriter
		{
			private const int MaxOutlineLevel = 7;

			private readonly List<ScheduleExcelField> _fields;

			private readonly List<Group> _groups;

			private readonly bool _hideDetails;

			private readonly int _detailLevel;

			/// <summary>
			/// Rows 1–4 hold keys, headings and type labels, so data starts at row 5.
			/// </summary>
			private int _row = 5;

			internal XlsxSheet Sheet { get; }

			internal EditableWriter(ViewSchedule schedule, List<ScheduleExcelField> fields, List<Group> groups, bool summarized)
			{
				_fields = fields;
				_groups = groups;
				// Element rows sit one outline level below all footers. With three groups of which
				// two have footers, elements are at level 2, capped at Excel's maximum of 7.
				_detailLevel = Min(MaxOutlineLevel, groups.Count((Group group) => group.Footer));
				// Details are hidden only for summarized schedules that have at least one outline
				// level to expand.
				_hideDetails = summarized && _detailLevel > 0;
				Sheet = new XlsxSheet(((Element)schedule).Name)
				{
					FrozenRows = 4,
					Protected = true
				};
				// Rows 1 and 2 are hidden. Row 1 holds the schedule's UniqueId; row 2 holds the
				// column keys. Columns 1 and 2 hold each element's UniqueId and family/type. Field
				// i goes in column 3 + i.
				Sheet.Set(1, 1, ((Element)schedule).UniqueId, default(XlsxStyle));
				Sheet.Set(2, 1, "ID", default(XlsxStyle));
				Sheet.Set(2, 2, "FamilyAndType", default(XlsxStyle));
				Sheet.Row(1).Hidden = true;
				Sheet.Row(2).Hidden = true;
				Sheet.HiddenColumns.Add(1);
				Sheet.HiddenColumns.Add(2);
				for (int i = 0; i < fields.Count; i++)
				{
					ScheduleExcelField field = fields[i];
					int column = 3 + i;
					Sheet.Set(2, column, field.Name, default(XlsxStyle));
					Sheet.Set(3, column, field.Field.ColumnHeading, ScheduleExcelExport.Heading);
					// Formula fields show a translated note instead of a type label.
					Sheet.Set(4, column, (field.Field.FieldType == ScheduleFieldType.Formula) ? "ScheduleExcel_FormulaNotExported".Translate() : field.TypeLabel, ScheduleExcelExport.TypeLabel);
					if (field.Field.IsHidden)
					{
						Sheet.HiddenColumns.Add(column);
					}
				}
			}

			/// <summary>
			/// Rows must already be sorted by every group field. The method splits rows into runs
			/// of equal values at this depth, recurses into each run, then writes that run's
			/// footer. The loop goes up to i == rows.Count so the last run is flushed. For example,
			/// values A, A, B give runs [0,2) and [2,3). An empty list writes nothing.
			/// </summary>
			internal void WriteGroup(List<ElementRow> rows, int depth)
			{
				if (depth == _groups.Count)
				{
					rows.ForEach(WriteElement);
					return;
				}
				Group group = _groups[depth];
				int runStart = 0;
				for (int i = 1; i <= rows.Count; i++)
				{
					if (i >= rows.Count || ScheduleExcelExport.CompareValues(rows[i].Values[group.Field].Value, rows[runStart].Values[group.Field].Value) != 0)
					{
						// The start row is captured before the recursion, so the footer's range
						// also covers nested footers. SUBTOTAL skips those nested SUBTOTAL cells,
						// so nothing is counted twice.
						int firstRow = _row;
						WriteGroup(rows.GetRange(runStart, i - runStart), depth + 1);
						if (group.Footer)
						{
							WriteFooter(firstRow, depth, rows[runStart].Values[group.Field].Value);
						}
						runStart = i;
					}
				}
			}

			internal void AddFilter()
			{
				// The filter spans from the type-label row 4 down to the last written row, and at
				// least row 4 when nothing was written. It covers the field columns.
				Sheet.AutoFilter = (4, Max(4, _row - 1), 3 + _fields.Count - 1);
			}

			internal void WriteGrandTotal()
			{
				// The grand total sums all rows from 5 to the last written row. SUBTOTAL ignores
				// the footer rows within that range.
				int lastRow = _row - 1;
				for (int i = 0; i < _fields.Count; i++)
				{
					int column = 3 + i;
					XlsxStyle style = ScheduleExcelExport.Total.WithNumberFormat(_fields[i].NumberFormat);
					if (_fields[i].IsTotal)
					{
						Sheet.Set(_row, column, null, style, SubtotalFormula(column, 5, lastRow));
					}
					else
					{
						Sheet.Set(_row, column, (i == 0) ? "ScheduleExcel_GrandTotal".Translate() : null, style);
					}
				}
				_row++;
			}

			private void WriteElement(ElementRow element)
			{
				Sheet.Set(_row, 1, element.UniqueId, ScheduleExcelExport.Editable);
				Sheet.Set(_row, 2, element.FamilyAndType, ScheduleExcelExport.Editable);
				XlsxRow xlsxRow = Sheet.Row(_row);
				xlsxRow.OutlineLevel = _detailLevel;
				xlsxRow.Hidden = _hideDetails;
				for (int i = 0; i < _fields.Count; i++)
				{
					ScheduleExcelValue scheduleExcelValue = element.Values[i];
					// A non-editable value gets ReadOnly, an editable type value gets TypeValue,
					// and anything else gets Editable. Each style takes the field's number format.
					Sheet.Set(_row, 3 + i, scheduleExcelValue.Value, ((!scheduleExcelValue.Editable) ? ScheduleExcelExport.ReadOnly : ((!scheduleExcelValue.IsTypeValue) ? ScheduleExcelExport.Editable : ScheduleExcelExport.TypeValue)).WithNumberFormat(_fields[i].NumberFormat));
				}
				_row++;
			}

			private void WriteFooter(int firstRow, int depth, object? label)
			{
				int lastRow = _row - 1;
				// A footer's level counts the footer groups above its depth. With two footer
				// groups, depth-0 footers are at level 0, depth-1 footers at level 1, and elements
				// at level 2.
				int outlineLevel = Min(MaxOutlineLevel, _groups.Take(depth).Count((Group group) => group.Footer));
				Sheet.Set(_row, 1, null, ScheduleExcelExport.Subtotal);
				Sheet.Set(_row, 2, null, ScheduleExcelExport.Subtotal);
				XlsxRow xlsxRow = Sheet.Row(_row);
				xlsxRow.OutlineLevel = outlineLevel;
				// When details are hidden, only the innermost footers are marked collapsed,
				// directly above the hidden element rows.
				xlsxRow.Collapsed = _hideDetails && outlineLevel == _detailLevel - 1;
				for (int i = 0; i < _fields.Count; i++)
				{
					int column = 3 + i;
					XlsxStyle style = ScheduleExcelExport.Subtotal.WithNumberFormat(_fields[i].NumberFormat);
					if (_fields[i].IsTotal)
					{
						Sheet.Set(_row, column, null, style, SubtotalFormula(column, firstRow, lastRow));
					}
					else
					{
						// Non-total columns stay blank except the grouped field's column, which
						// shows the group value.
						Sheet.Set(_row, column, (i == _groups[depth].Field) ? label : null, style);
					}
				}
				_row++;
			}

			private static string SubtotalFormula(int column, int firstRow, int lastRow)
			{
				// Function number 9 sums the range while ignoring other SUBTOTAL cells inside it.
				return "SUBTOTAL(9," + XlsxSheet.CellName(firstRow, column) + ":" + XlsxSheet.CellName(lastRow, column) + ")";
			}
		}
	}
}
