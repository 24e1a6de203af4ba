using Eureka.Models;
using Eureka.ViewModels;
using Eureka.Views.Platforms.Windows;

namespace Eureka.Views;

public partial class PrintDestinationsPage : ContentPage
{
    private readonly PrintDestinationsViewModel _viewModel;
    /// <summary>
    /// Completes when the modal closes; null means no destination was chosen, as the nullable
    /// result type allows.
    /// </summary>
    public Task<PrintDestination?> ModalResult => _viewModel.ModalResult;

    private void PlatformInitialize()
    {
        PlatformViewContainer.Content = new PrintDestinationsView();
    }

    public PrintDestinationsPage()
    {
        InitializeComponent();

        _viewModel = new PrintDestinationsViewModel();
        BindingContext = _viewModel;

        // Runs after InitializeComponent, which creates the PlatformViewContainer it fills.
        PlatformInitialize();
    }
}
