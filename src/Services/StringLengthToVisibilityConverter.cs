/*
 * Converts a value to a bool for visibility bindings, in one direction only.
 */
using System.Globalization;

namespace Eureka.Services;

public class StringLengthToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Any non-empty string, even whitespace, gives true; null and non-strings give false.
        if (value is string stringValue)
            return !string.IsNullOrEmpty(stringValue);
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
