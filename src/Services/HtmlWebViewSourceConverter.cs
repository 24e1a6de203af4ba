/*
 * Wraps a bound string as an HtmlWebViewSource, turning null or non-string values into empty HTML.
 * The conversion is one-way only, and ConvertBack throws.
 */
using Microsoft.Maui.Controls;
using System.Globalization;

namespace Eureka.Services;

public class HtmlWebViewSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return new HtmlWebViewSource
        {
            Html = (value as string ?? "")
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
