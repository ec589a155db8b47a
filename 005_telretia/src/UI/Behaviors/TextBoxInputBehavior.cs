/*
 * Parsing of numbers typed into text boxes. Accepts the invariant form and the current culture's
 * form, so both "1.5" and "1,5" are read where the culture uses a decimal comma.
 */
using System.Globalization;

namespace telretia.UI.Behaviors
{
    internal static class TextBoxInputBehavior
    {
        internal static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string trimmed = text.Trim();
            const NumberStyles styles = NumberStyles.Float;
            if (double.TryParse(trimmed, styles, CultureInfo.InvariantCulture, out value))
                return true;
            if (double.TryParse(trimmed, styles, CultureInfo.CurrentCulture, out value))
                return true;
            // A decimal comma is accepted even when the current culture uses a point.
            return trimmed.IndexOf('.') < 0 && trimmed.Split(',').Length == 2
                && double.TryParse(trimmed.Replace(',', '.'), styles, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryParseInteger(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                || int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }
    }
}
