/*
 * Replaces one exact fixed not-found text with the localized Iso_NoPlant3dInstallation string; any
 * other value, including non-strings, passes through unchanged. The comparison is ordinal, so any
 * difference in case or spacing does not match.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Features.Isometrics.Converters
{
    public sealed class Plant3dVersionDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Equals(value as string, "keine Plant3D Installation gefunden!", StringComparison.Ordinal)
                ? LocalizationService.GetString("Iso_NoPlant3dInstallation")
                : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source untouched if the binding ever tries to write
            // back.
            return System.Windows.Data.Binding.DoNothing;
        }
    }
}
