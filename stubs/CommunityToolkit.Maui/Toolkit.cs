// Stand-in for the CommunityToolkit.Maui package (not served by any registry here): the XAML
// namespace, UseMauiCommunityToolkit and the converters that the app uses, written from its calls.
using System.Globalization;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>The converters need no registration; the call keeps the app's start as written.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Converters
{
    /// <summary>TrueObject for true, FalseObject for anything else.</summary>
    public class BoolToObjectConverter : IValueConverter
    {
        public object? TrueObject { get; set; }
        public object? FalseObject { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is true ? TrueObject : FalseObject;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Equals(value, TrueObject);
    }
}
