using Eureka.ViewModels;

namespace Eureka.Views;

/// <summary>
/// The page notes modal over the viewer: one page's note at a time, with the previous and next
/// pages that have notes.
/// </summary>
public partial class PageNotesPage : ContentPage
{
    public PageNotesPage(PageNotesViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
