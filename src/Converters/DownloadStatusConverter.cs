using Eureka.ViewModels;
using System;
using System.Globalization;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Eureka.Converters
{
    public class DownloadStatusConverter : IValueConverter
    {
        /// <summary>
        /// The checks run in order, so a busy document shows the spinner glyph whatever its
        /// download state. Null or a non-DocumentViewModel value shows the question glyph.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DocumentViewModel document = value as DocumentViewModel;

            if (document == null)
            {
                return "\uF059"; // fa-circle-question
            }

            if (document.IsBusy)
            {
                return "\uF1CE"; // fa-circle-notch
            }

            if (!document.IsDownloaded)
            {
                return "\uF358"; // fa-cloud-arrow-down
            }

            return "\uF058"; // fa-circle-check
        }

        /// <summary>
        /// One-way only; two-way binding throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
