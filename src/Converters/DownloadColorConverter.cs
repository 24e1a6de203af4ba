/*
 * Maps a bool download flag to a MAUI color for bindings: false gives red, true gives green, and
 * any value that is not a bool, null included, gives gray.
 */
using Eureka.ViewModels;
using System.Globalization;

namespace Eureka.Converters
{
    public class DownloadColorConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (value is bool isDownloaded)
            {
                if (!isDownloaded)
                {
                    return Microsoft.Maui.Graphics.Colors.Red;
                }

                return Microsoft.Maui.Graphics.Colors.Green;
            }

            return Microsoft.Maui.Graphics.Colors.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Only a value whose ToString yields exactly "Green" maps back to true; null and every
            // other value give false.
            return value?.ToString() == "Green";
        }
    }
}
