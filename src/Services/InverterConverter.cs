/*
 * Negates a bound value in both directions through System.Convert.ToBoolean, so null becomes true
 * and a non-boolean string such as "yes" throws.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Eureka.Services
{
    public class InverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !System.Convert.ToBoolean(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !System.Convert.ToBoolean(value);
        }
    }
}
