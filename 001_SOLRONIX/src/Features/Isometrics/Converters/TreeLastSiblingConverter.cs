/*
 * Returns true when values[0] is the last item of the ItemsControl in values[1]. Exactly three
 * values are required even though the third is not read, and an empty parent gives false.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace SOLRONIX.Features.Isometrics.Converters
{
    public sealed class TreeLastSiblingConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Length == 3
                && values[1] is ItemsControl parent
                && parent.Items.Count > 0
                && values[0] == parent.Items[parent.Items.Count - 1];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Converting back is unsupported, so bindings using this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
