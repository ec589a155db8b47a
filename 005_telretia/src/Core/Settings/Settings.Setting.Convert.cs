/*
 * The writing half of Setting<T>: values are stored with invariant culture, so ConvertFromString
 * reads back what ConvertToString wrote. A null value (string or Nullable) is stored as empty text.
 */
using System;
using System.Globalization;

namespace telretia.Core.Settings
{
    public static partial class Settings
    {
        public sealed partial class Setting<T>
        {
            private static string ConvertToString(T value)
            {
                object boxed = value;
                switch (boxed)
                {
                    case null:
                        return string.Empty;
                    case string text:
                        return text;
                    case bool flag:
                        return flag ? "True" : "False";
                    case double number:
                        return number.ToString("R", CultureInfo.InvariantCulture);
                    case float number:
                        return number.ToString("R", CultureInfo.InvariantCulture);
                    case DateTime time:
                        return time.ToString("o", CultureInfo.InvariantCulture);
                    case Enum member:
                        return member.ToString();
                    case IFormattable formattable:
                        return formattable.ToString(null, CultureInfo.InvariantCulture);
                    default:
                        return Convert.ToString(boxed, CultureInfo.InvariantCulture);
                }
            }
        }
    }
}
