/*
 * Builds the per-item row template for the videos list: each row is a vertical stack of labels and
 * buttons whose text, commands, visibility and enabled state are bound by name to
 * VideoItemViewModel properties on the row's binding context. Download state drives the layout, so
 * a row shows either a Download button or Play, Delete and size details, with Cancel and a spinner
 * while a download runs.
 */
using CommunityToolkit.Maui.Converters;
using Eureka.ViewModels;
using Microsoft.Maui.Controls;
#nullable enable

namespace Eureka.Views;

public partial class VideosPage : ContentPage
{
    private static DataTemplate CreateVideoItemTemplate()
    {
        // The factory lambda runs once per realized row, so every row gets its own controls and
        // its own converter instance.
        return new DataTemplate(() =>
        {
            var invertedBool = new InvertedBoolConverter();

            var layout = new VerticalStackLayout();

            var tap = new TapGestureRecognizer();
            // Tapping anywhere on the stack runs PrimaryActionCommand, in addition to the
            // individual buttons' commands.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(VideoItemViewModel.PrimaryActionCommand));
            layout.GestureRecognizers.Add(tap);

            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, nameof(VideoItemViewModel.Title));
            layout.Children.Add(titleLabel);

            var durationLabel = new Label();
            durationLabel.SetBinding(Label.TextProperty, nameof(VideoItemViewModel.DurationDisplay));
            // The converter hides the label when DurationDisplay is null or empty, so no blank
            // label takes up space.
            durationLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.DurationDisplay), converter: new IsStringNotNullOrEmptyConverter());
            layout.Children.Add(durationLabel);

            var expirationLabel = new Label();
            // This label has no visibility binding, so it stays in the layout even when its text
            // is empty.
            expirationLabel.SetBinding(Label.TextProperty, nameof(VideoItemViewModel.ExpirationDisplay));
            layout.Children.Add(expirationLabel);

            var sizeLabel = new Label();
            // The size only means something for a downloaded file, so it is shown only when
            // IsDownloaded is true.
            sizeLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.IsDownloaded));
            sizeLabel.SetBinding(Label.TextProperty, nameof(VideoItemViewModel.DownloadedSizeDisplay));
            layout.Children.Add(sizeLabel);

            var definitionButton = new Button { Text = "Definition" };
            definitionButton.SetBinding(Button.CommandProperty, nameof(VideoItemViewModel.ShowDefinitionCommand));
            // Definition appears only when HasDefinition is true.
            definitionButton.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.HasDefinition));
            layout.Children.Add(definitionButton);

            var downloadButton = new Button { Text = "Download" };
            downloadButton.SetBinding(Button.CommandProperty, nameof(VideoItemViewModel.DownloadCommand));
            downloadButton.SetBinding(VisualElement.IsEnabledProperty, nameof(VideoItemViewModel.IsNotBusy));
            // Inverting IsDownloaded makes Download visible exactly when Play and Delete are
            // hidden, so the two sets never show together.
            downloadButton.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.IsDownloaded), converter: invertedBool);
            layout.Children.Add(downloadButton);

            var playButton = new Button { Text = "Play" };
            playButton.SetBinding(Button.CommandProperty, nameof(VideoItemViewModel.PlayCommand));
            // Binding IsEnabled to IsNotBusy disables these actions while the item is busy.
            playButton.SetBinding(VisualElement.IsEnabledProperty, nameof(VideoItemViewModel.IsNotBusy));
            playButton.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.IsDownloaded));
            layout.Children.Add(playButton);

            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.SetBinding(Button.CommandProperty, nameof(VideoItemViewModel.CancelCommand));
            // Cancel and the activity indicator below appear together only while IsDownloading is
            // true.
            cancelButton.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.IsDownloading), BindingMode.TwoWay);
            layout.Children.Add(cancelButton);

            var downloadIndicator = new ActivityIndicator();
            downloadIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(VideoItemViewModel.IsDownloading), BindingMode.TwoWay);
            layout.Children.Add(downloadIndicator);

            var deleteButton = new Button { Text = "Delete" };
            deleteButton.SetBinding(Button.CommandProperty, nameof(VideoItemViewModel.DeleteCommand));
            deleteButton.SetBinding(VisualElement.IsEnabledProperty, nameof(VideoItemViewModel.IsNotBusy));
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(VideoItemViewModel.IsDownloaded));
            layout.Children.Add(deleteButton);

            // The stack is the row's root view.
            return layout;
        });
    }
}
