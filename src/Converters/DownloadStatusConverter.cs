/*
 * Picks an icon from FontAwesomeIcons for a DocumentViewModel. The checks run in priority order: a
 * null or non-document value gets the question-mark icon, a busy document the notch, an
 * undownloaded one the down arrow, and a downloaded one the check.
 */
using Eureka.Services;
using Eureka.ViewModels;
using System;
using System.Globalization;

namespace Eureka.Converters
{
    public class DownloadStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DocumentViewModel document = value as DocumentViewModel;

            if (document == null)
            {
                return FontAwesomeIcons.QuestionCircle;
            }

            // Busy is tested before IsDownloaded, so a busy document shows CircleNotch whatever
            // its download flag says.
            if (document.IsBusy)
            {
                return FontAwesomeIcons.CircleNotch;
            }

            if (!document.IsDownloaded)
            {
                return FontAwesomeIcons.ArrowAltCircleDown;
            }

            return FontAwesomeIcons.CheckCircle;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding can only go one way: no document can be rebuilt from an icon.
            throw new NotSupportedException();
        }
    }
}
