using Eureka.ViewModels;

namespace Eureka.Views;

/// <summary>
/// The page notes modal over the viewer: one page's note at a time, with the previous and next
/// pages that have notes.
/// </summary>
public partial class PageNotesPage : ContentPage
{
    private readonly PageNotesViewModel _viewModel;

    public PageNotesPage(PageNotesViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    /// <summary>
    /// A note saved blank is deleted, so Delete saves the page's note emptied.
    /// </summary>
    void OnDeleteClicked(object sender, EventArgs e)
    {
        _viewModel.PageNotes = string.Empty;
        _viewModel.SaveCommand.Execute(null);
    }
}
