/*
 * Hosts a print-destination picker. One view model backs both this page and a platform view, and
 * its ModalResult lets callers await the chosen destination, which may be null.
 */
using Eureka.Models;
using Eureka.ViewModels;
using Eureka.Views.Platforms.Windows;

namespace Eureka.Views;

public partial class PrintDestinationsPage : ContentPage
{
    private readonly PrintDestinationsViewModel _viewModel;
    public Task<PrintDestination?> ModalResult => _viewModel.ModalResult;

    private void PlatformInitialize()
    {
        // The view binds to the page's view model, whose result ModalResult hands on.
        PlatformViewContainer.Content = new PrintDestinationsView { BindingContext = _viewModel };
    }

    public PrintDestinationsPage()
    {
        InitializeComponent();

        _viewModel = new PrintDestinationsViewModel();
        BindingContext = _viewModel;

        // This runs after _viewModel is assigned, because the view is bound to it.
        PlatformInitialize();
    }
}
