/*
 * Holds one pending parameter edit and applies it. Key identifies the element and parameter pair,
 * and HasSameValue compares doubles with SameNumber's tolerance.
 */
using Autodesk.Revit.DB;
using telretia.Core.Helper.Revit;
using System;

namespace telretia.Modules.ScheduleExcel
{
	internal sealed class ScheduleExcelChange
	{
		internal Parameter Parameter { get; }

		internal object? Value { get; }

		internal (long elementId, long parameterId) Key => (Parameter.Element.Id.ToLongValue(), Parameter.Id.ToLongValue());

		internal ScheduleExcelChange(Parameter parameter, object? value)
		{
			Parameter = parameter;
			Value = value;
		}

		internal bool HasSameValue(ScheduleExcelChange other)
		{
			if (Value is double ownNumber && other.Value is double otherNumber)
			{
				return ScheduleExcelField.SameNumber(ownNumber, otherNumber);
			}
			return object.Equals(Value, other.Value);
		}

		internal ScheduleExcelWriteResult Apply()
		{
			Document document = Parameter.Element.Document;
			// Elements checked out by another user in a workshared document report Blocked without
			// being touched. Otherwise the Set overload is chosen by the value's runtime type, and
			// a false return from Set reports Rejected.
			if (document.IsWorkshared && WorksharingUtils.GetCheckoutStatus(document, Parameter.Element.Id) == CheckoutStatus.OwnedByOtherUser)
			{
				return ScheduleExcelWriteResult.Blocked;
			}
			bool accepted;
			if (Value is double value)
			{
				accepted = Parameter.Set(value);
			}
			else if (Value is int intValue)
			{
				accepted = Parameter.Set(intValue);
			}
			else
			{
				accepted = Parameter.Set((string?)Value);
			}
			if (!accepted)
			{
				return ScheduleExcelWriteResult.Rejected;
			}
			return ScheduleExcelWriteResult.Changed;
		}
	}
}
