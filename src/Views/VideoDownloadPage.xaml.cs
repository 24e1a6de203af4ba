/*
 * Builds the page's XAML and binds it to a new download view model.
 */
using CommunityToolkit.Maui.Converters;
using Eureka.Services;
using Eureka.ViewModels;

namespace Eureka.Views;

public partial class VideoDownloadPage : ContentPage
{
    public VideoDownloadPage()
    {
        InitializeComponent();
        // Each page instance owns a separate view model.
        BindingContext = new VideoDownloadViewModel();
    }
}
