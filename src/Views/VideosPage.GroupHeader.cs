/*
 * Builds the data template for a seminar group's header card on the videos page, plus a helper
 * that finds named styles for its labels. Each header is a rounded border with theme-aware colors
 * holding a three-column grid: a chevron, a wrapping title, and a right-aligned stack showing the
 * video count and expiration. All changing text and the tap command are bound by
 * VideoGroupViewModel member names, so the header's binding context must expose those members.
 * FindStyle is called while each header's views are created, checking the page's resources before
 * the application's.
 */
using Eureka.Services;
using Eureka.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Eureka.Views;

public partial class VideosPage : ContentPage
{
    // Header card for a seminar group: chevron, title, video count and expiration
    DataTemplate CreateGroupHeaderTemplate()
    {
        // The factory delegate runs for every header the list creates, so each group gets its own
        // views and repeats the style lookups.
        return new DataTemplate(() =>
        {
            var border = new Border
            {
                Padding = 10,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 }
            };
            // Both light and dark values are registered, so the colors follow the app theme
            // without rebuilding the template.
            border.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F7F7F7"), Color.FromArgb("#1E1E1E"));
            border.SetAppTheme<Brush>(Border.StrokeProperty, new SolidColorBrush(Color.FromArgb("#E5E5E5")), new SolidColorBrush(Color.FromArgb("#333333")));

            // Tapping the header expands or collapses the group
            var tap = new TapGestureRecognizer();
            // The command is found by its path string on the header's binding context, not on the
            // page.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(VideoGroupViewModel.ToggleExpandedCommand));
            border.GestureRecognizers.Add(tap);

            // The Auto columns size to the chevron and the info stack, and the Star column gives
            // the title all the remaining width. A long title therefore wraps onto more lines
            // instead of pushing the count and expiration off the card.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                VerticalOptions = LayoutOptions.Center
            };

            var chevronLabel = new Label
            {
                FontSize = 16,
                Style = FindStyle("FontAwesomeSolidLabel"),
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            chevronLabel.SetBinding(Label.TextProperty, nameof(VideoGroupViewModel.ChevronGlyph));
            Grid.SetColumn(chevronLabel, 0);
            grid.Children.Add(chevronLabel);

            var titleLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                LineBreakMode = LineBreakMode.WordWrap,
                Style = FindStyle("ThemeLabel"),
                VerticalOptions = LayoutOptions.Center
            };
            titleLabel.SetBinding(Label.TextProperty, nameof(VideoGroupViewModel.SeminarTitle));
            Grid.SetColumn(titleLabel, 1);
            grid.Children.Add(titleLabel);

            var infoStack = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(infoStack, 2);

            // Video count row
            var countRow = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 4
            };
            // The icon labels have fixed text and no bindings, and their lower opacity dims them
            // next to the bound value labels.
            countRow.Children.Add(new Label
            {
                FontSize = 11,
                Opacity = 0.6,
                Style = FindStyle("FontAwesomeSolidLabel"),
                Text = FontAwesomeIcons.Film,
                VerticalTextAlignment = TextAlignment.Center
            });
            var countLabel = new Label
            {
                FontSize = 12,
                Opacity = 0.8,
                Style = FindStyle("ThemeLabel"),
                VerticalTextAlignment = TextAlignment.Center
            };
            countLabel.SetBinding(Label.TextProperty, nameof(VideoGroupViewModel.VideoCountDisplay));
            countRow.Children.Add(countLabel);
            infoStack.Children.Add(countRow);

            // Expiration row
            var expirationRow = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 4
            };
            expirationRow.Children.Add(new Label
            {
                FontSize = 11,
                Opacity = 0.5,
                Style = FindStyle("FontAwesomeSolidLabel"),
                Text = FontAwesomeIcons.CalendarAlt,
                VerticalTextAlignment = TextAlignment.Center
            });
            var expirationLabel = new Label
            {
                FontSize = 11,
                Opacity = 0.6,
                Style = FindStyle("ThemeLabel")
            };
            expirationLabel.SetBinding(Label.TextProperty, nameof(VideoGroupViewModel.GroupExpirationDisplay));
            expirationRow.Children.Add(expirationLabel);
            infoStack.Children.Add(expirationRow);

            // infoStack was assigned to column 2 earlier, and it is added to the grid only after
            // both rows are filled.
            grid.Children.Add(infoStack);

            border.Content = grid;
            return border;
        });
    }

    /// <summary>
    /// Page resources win over application resources for the same key. If the page holds that key
    /// but its value is not a Style, the result is null and the application is never checked. A
    /// missing key in both places also gives null, which leaves the label with no explicit style.
    /// </summary>
    Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value as Style;
        // The null check keeps the lookup from failing when no current application instance
        // exists.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value as Style;
        return null;
    }
}
