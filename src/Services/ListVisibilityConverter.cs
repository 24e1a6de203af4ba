/*
 * Gives true only when the bound value is an int greater than zero; null, other numeric types and
 * zero all give false.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Eureka.Services
{
    public class ListVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var listCount = 0;
            if (value is int)
            {
                listCount = (int)value;
            }
            // Example: 3 gives true, 0 gives false, and 3L gives false because the value is not
            // boxed as an int.
            return listCount > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is returned unchanged, so a bool from the target is not turned back into a
            // count.
            return value;
        }
    }
}
