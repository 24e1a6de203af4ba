using Eureka.Models;
using Eureka.Services;
using Eureka.ViewModels;

namespace Eureka.Views.Platforms.Windows;

public partial class PrintDestinationsView : ContentView
{
    private readonly PrintDestinationsViewModel _viewModel;

    public PrintDestinationsView()
    {
        InitializeComponent();
        // The view creates and owns its view model, so the XAML bindings for destinations,
        // selection and both commands always resolve against this instance.
        BindingContext = _viewModel = new PrintDestinationsViewModel();
    }
}
