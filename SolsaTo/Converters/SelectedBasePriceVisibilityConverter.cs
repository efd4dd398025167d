/*
 * Binding converter that returns true when the bound value and the converter parameter have equal
 * string forms, so value 2 with parameter "2" gives true. A null value or parameter gives false,
 * and binding back throws NotSupportedException.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace SolsaTo.Converters
{
    /// <summary>
    /// True where the bound base-price index equals the converter parameter.
    /// </summary>
    public class SelectedBasePriceVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && parameter != null && value.ToString() == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
