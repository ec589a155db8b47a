/*
 * Pairs one exported value with flags that control how its cell is styled.
 */
namespace telretia.Modules.ScheduleExcel
{
	/// <summary>One exportable schedule value.</summary>
	internal readonly struct ScheduleExcelValue
	{
		internal object? Value { get; }

		internal bool Editable { get; }

		internal bool IsTypeValue { get; }

		internal ScheduleExcelValue(object? value, bool editable, bool isTypeValue)
		{
			Value = value;
			Editable = editable;
			IsTypeValue = isTypeValue;
		}
	}
}
