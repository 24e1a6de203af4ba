/*
 * Builds the visual tree for one video card in code and binds each part by property name to
 * whatever BindingContext the card later receives. A two-column grid inside a rounded, theme-aware
 * border holds an info column on the left and an icon-button row on the right. The info column
 * shows the title, duration, expiration and downloaded size, and tapping it runs the bound primary
 * action. Which buttons appear depends on the bound IsDownloaded and IsDownloading flags, and
 * IsNotBusy enables or disables most of them.
 */
using Eureka.Services;
using Eureka.ViewModels;
using Microsoft.Maui.Controls.Shapes;


namespace Eureka.Views
{

    public partial class VideosPage : ContentPage
    {
        /// <summary>
        /// Each call returns a new, unshared tree, typed as object, whose bindings stay unresolved
        /// until a BindingContext is set. Every resource key read here must already be in
        /// Application.Current's resources, because the dictionary indexer fails on a missing key,
        /// and the null-forgiving operator assumes the application already exists.
        /// </summary>
        static private object CreateVideoCard()
        {
            // The border's padding and the grid's padding add up, so content sits 20 units inside
            // the stroke on each side.
            Border rootBorder = new Border
            {
                Margin = new Thickness(0),
                Padding = new Thickness(10),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle() { CornerRadius = 10 }
            };
            // Light theme gets a white fill and dark theme a near-black one, and the color
            // switches by itself when the app theme changes.
            rootBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#111111"));
            rootBorder.SetAppTheme<Brush>(Border.StrokeProperty, new SolidColorBrush(Color.FromArgb("#EEEEEE")), new SolidColorBrush(Color.FromArgb("#2D2D2D")));

            Grid grid = new Grid
            {
                Padding = new Thickness(10),
                ColumnDefinitions = new ColumnDefinitionCollection(),
                ColumnSpacing = 10
            };

            // The star column takes whatever width the auto column leaves, so long titles shrink
            // and truncate instead of pushing the buttons off the card.
            ColumnDefinition fillColumn = new ColumnDefinition {
                Width = GridLength.Star
            };
            grid.ColumnDefinitions.Add(fillColumn);

            ColumnDefinition autoColumn = new ColumnDefinition {
                Width = GridLength.Auto
            };
            grid.ColumnDefinitions.Add(autoColumn);

            StackLayout infoColumn = new StackLayout
            {
                Spacing = 3
            };
            Grid.SetColumn(infoColumn, 0);

            // The tap recognizer sits only on the info column, so taps on the buttons in column 1
            // do not also run the primary action.
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("PrimaryActionCommand", BindingMode.Default));
            infoColumn.GestureRecognizers.Add(tapGestureRecognizer);


            // A title longer than two lines is cut at the end of the second line with an ellipsis.
            Label titleLabel = new Label
            {
                Style = (Style)Application.Current!.Resources["ThemeLabel"],
                FontSize = 16,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            };
            titleLabel.SetBinding(Label.TextProperty, new Binding("Title", BindingMode.Default));
            infoColumn.Children.Add(titleLabel);


            // This converter is looked up once here and used only for the duration row's
            // visibility below.
            IValueConverter stringLengthToVisibilityConverter = (IValueConverter)Application.Current!.Resources["StringLengthToVisibilityConverter"];

            
            HorizontalStackLayout durationLayout = new HorizontalStackLayout()
            {
                Spacing = 4
            };
            // The icon and text of the duration row are hidden or shown together, based on the
            // converted DurationDisplay string.
            durationLayout.SetBinding(HorizontalStackLayout.IsVisibleProperty, new Binding("DurationDisplay", BindingMode.Default, stringLengthToVisibilityConverter));

            Label durationIcon = new Label
            {
                FontSize = 11,
                Opacity = 0.5,
                Style = (Style)Application.Current!.Resources["FontAwesomeSolidLabel"],
                Text = FontAwesomeIcons.Clock,
                VerticalTextAlignment = TextAlignment.Center
            };
            durationLayout.Children.Add(durationIcon);

            Label durationLabel = new Label
            {
                FontSize = 13
            };
            durationLabel.SetBinding(Label.TextProperty, new Binding("DurationDisplay", BindingMode.Default));
            durationLabel.SetAppTheme(Label.TextColorProperty,
                Application.Current!.Resources["Light_TextForeground"],
                Application.Current!.Resources["Dark_TextForeground"]);
            durationLayout.Children.Add(durationLabel);
            infoColumn.Children.Add(durationLayout);


            // Unlike the duration row, this row has no visibility binding and is laid out whatever
            // ExpirationDisplay holds.
            HorizontalStackLayout expirationLayout = new HorizontalStackLayout()
            {
                Spacing = 4
            };


            Label availabilityIcon = new Label
            {
                FontSize = 11,
                Opacity = 0.5,
                Style = (Style)Application.Current!.Resources["FontAwesomeSolidLabel"],
                Text = FontAwesomeIcons.CalendarAlt,
                VerticalTextAlignment = TextAlignment.Center
            };
            expirationLayout.Children.Add(availabilityIcon);


            Label expirationLabel = new Label
            {
                FontSize = 12,
                Opacity = 0.7,
                Style = (Style)Application.Current!.Resources["ThemeLabel"],
            };
            expirationLabel.SetBinding(Label.TextProperty, new Binding("ExpirationDisplay", BindingMode.Default));
            expirationLayout.Children.Add(expirationLabel);
            infoColumn.Children.Add(expirationLayout);


            Label downloadedSizeLabel = new Label
            {
                FontSize = 12,
                Style = (Style)Application.Current!.Resources["ThemeLabel"],
                Opacity = 0.6
            };
            // The size text only shows when IsDownloaded is true, even though
            // DownloadedSizeDisplay is bound regardless.
            downloadedSizeLabel.SetBinding(Label.IsVisibleProperty, new Binding("IsDownloaded", BindingMode.Default));
            downloadedSizeLabel.SetBinding(Label.TextProperty, new Binding("DownloadedSizeDisplay", BindingMode.Default));
            infoColumn.Children.Add(downloadedSizeLabel);


            grid.Children.Add(infoColumn);


            // Centering the row vertically keeps the buttons level with the middle of the info
            // column, however many lines it has.
            HorizontalStackLayout controlsLayout = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(controlsLayout, 1);


            Button infoButton = new Button
            {
                Style = (Style)Application.Current!.Resources["IconButton"],
                Text = FontAwesomeIcons.InfoCircle
            };
            ToolTipProperties.SetText(infoButton, "About this video");
            
            infoButton.SetBinding(Button.CommandProperty, new Binding("ShowDefinitionCommand", BindingMode.Default));
            // The info button appears only when HasDefinition is true; with no binding on
            // IsEnabled it stays enabled whenever shown.
            infoButton.SetBinding(Button.IsVisibleProperty, new Binding("HasDefinition", BindingMode.Default));

            controlsLayout.Children.Add(infoButton);


            Button downloadButton = new Button
            {
                Style = (Style)Application.Current!.Resources["IconButton"],
                Text = FontAwesomeIcons.Download
            };
            ToolTipProperties.SetText(downloadButton, "Download");

            downloadButton.SetBinding(Button.CommandProperty, new Binding("DownloadCommand", BindingMode.Default));
            // Download, play and delete are all disabled while IsNotBusy is false, so a second
            // action cannot start during one in progress.
            downloadButton.SetBinding(Button.IsEnabledProperty, new Binding("IsNotBusy", BindingMode.Default));
            // Play and delete bind IsDownloaded directly, while download passes it through the
            // InverterConverter resource.
            downloadButton.SetBinding(Button.IsVisibleProperty, new Binding("IsDownloaded", BindingMode.Default, converter: (IValueConverter)Application.Current!.Resources["InverterConverter"]));

            controlsLayout.Children.Add(downloadButton);


            Button playButton = new Button
            {
                Style = (Style)Application.Current!.Resources["IconButton"],
                Text = FontAwesomeIcons.Play
            };
            ToolTipProperties.SetText(playButton, "Play");

            playButton.SetBinding(Button.CommandProperty, new Binding("PlayCommand", BindingMode.Default));
            playButton.SetBinding(Button.IsEnabledProperty, new Binding("IsNotBusy", BindingMode.Default));
            playButton.SetBinding(Button.IsVisibleProperty, new Binding("IsDownloaded", BindingMode.Default));

            controlsLayout.Children.Add(playButton);


            Button cancelButton = new Button
            {
                Style = (Style)Application.Current!.Resources["IconButton"],
                Text = FontAwesomeIcons.Times
            };
            ToolTipProperties.SetText(cancelButton, "Cancel download");
            cancelButton.SetBinding(Button.CommandProperty, new Binding("CancelCommand", BindingMode.Default));
            // Cancel binds both enabled and visible to IsDownloading, so it shows and works only
            // during a download, unlike the others, which follow IsNotBusy.
            cancelButton.SetBinding(Button.IsEnabledProperty, new Binding("IsDownloading", BindingMode.Default));
            cancelButton.SetBinding(Button.IsVisibleProperty, new Binding("IsDownloading", BindingMode.Default));

            controlsLayout.Children.Add(cancelButton);


            Button deleteButton = new Button
            {
                Style = (Style)Application.Current!.Resources["IconButton"],
                Text = FontAwesomeIcons.Trash
            };
            ToolTipProperties.SetText(deleteButton, "Delete");
            deleteButton.SetBinding(Button.CommandProperty, new Binding("DeleteCommand", BindingMode.Default));
            deleteButton.SetBinding(Button.IsEnabledProperty, new Binding("IsNotBusy", BindingMode.Default));
            deleteButton.SetBinding(Button.IsVisibleProperty, new Binding("IsDownloaded", BindingMode.Default));

            controlsLayout.Children.Add(deleteButton);


            grid.Children.Add(controlsLayout);
            // The border takes the grid as its single child, and the border is the root returned
            // to the caller.
            rootBorder.Content = grid;
            return rootBorder;
        }
    }
}
