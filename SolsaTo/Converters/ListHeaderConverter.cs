/*
 * Turns a bound SavedPin into a list header. The header is the pin's name alone, or the name
 * followed by its highest surge type in brackets; converting back is not supported.
 */
using System;
using System.Globalization;
using SolsaTo.Data;
using Microsoft.Maui.Controls;

namespace SolsaTo.Converters
{
    public class ListHeaderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a non-null SavedPin, because the cast and the property read below
            // depend on it.
            SavedPin pin = (SavedPin)value;
            if (pin.HighestSurgeType.IsNullOrEmpty())
            {
                return pin.Name;
            }
            else
            {
                // For example, name Airport with type X gives "Airport [X]".
                return $"{pin.Name} [{pin.HighestSurgeType}]";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
