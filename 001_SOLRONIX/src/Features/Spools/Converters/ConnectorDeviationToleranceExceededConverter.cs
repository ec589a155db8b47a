/*
 * Tells a WPF multi-binding whether a spool's largest error exceeds the allowed deviation, taking
 * the error from the first value and the limit from the second. Missing, unset or unreadable
 * values give false, so nothing is highlighted until both values are known.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SOLRONIX.Features.Spools.Converters;

public class ConnectorDeviationToleranceExceededConverter : IMultiValueConverter
{
    public object Convert(object?[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is null || values.Length < 2)
        {
            return false;
        }

        if (!TryGetDouble(values[0], out var maxError) ||
            !TryGetDouble(values[1], out var maximumDeviation))
        {
            return false;
        }

        // The comparison is strictly greater, so an error equal to the limit, such as 2.0 against
        // 2.0, is not flagged.
        return maxError > maximumDeviation;
    }

    public object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("Converting deviation highlighting back to source values is not supported.");

    private static bool TryGetDouble(object? value, out double result)
    {
        result = 0;

        if (value is null || ReferenceEquals(value, DependencyProperty.UnsetValue))
        {
            return false;
        }

        if (value is double doubleValue)
        {
            result = doubleValue;
            return true;
        }

        if (value is int intValue)
        {
            result = intValue;
            return true;
        }

        // Other types fall back to parsing their text with the invariant culture, so "2.5" parses
        // but "2,5" fails and the converter returns false.
        return double.TryParse(
            value.ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out result);
    }
}
