using Eureka.ViewModels;

namespace Eureka.Views;

/// <summary>
/// The feedback modal over the viewer, for one page.
/// </summary>
public partial class PageFeedbackPage : ContentPage
{
    public PageFeedbackPage(PageFeedbackViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
