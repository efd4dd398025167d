using System;
using System.Globalization;
using SolsaTo.Data;
using Microsoft.Maui.Controls;

namespace SolsaTo.Converters
{
    public class DecimalSeparatorConverter : IValueConverter
    {
        /// <summary>
        /// Decimals show grouped with up to two decimals; zero with the "true" parameter becomes
        /// empty.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is decimal)
            {
                var number = (decimal)value;
                if (parameter != null && parameter.ToString().ToLower().Equals("true"))
                {
                    if (number == 0)
                    {
                        return "";
                    }
                }
                // "#,##0.##" prints 0 as "0" and 0.5 as "0.5".
                return number.ToString("#,##0.##");
            }
            else if (value is int)
            {
                return ((int)value).ToString("g");
            }
            else
            {
                return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter != null && parameter.ToString().ToLower().Equals("true"))
            {
                // Empty input becomes 0 only with the "true" parameter.
                if (string.IsNullOrEmpty(value.ToString())) return 0;
            }
            // Parses in the current thread culture, not the culture argument. Input that is no
            // number leaves the source as it was.
            return decimal.TryParse(value.ToString(), out var number) ? number : Binding.DoNothing;
        }
    }
}
