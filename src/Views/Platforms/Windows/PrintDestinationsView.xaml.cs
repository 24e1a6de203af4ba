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
        // The view creates its own view model; a page that holds one (PrintDestinationsPage) sets
        // that as the binding context instead, so the XAML bindings resolve against the page's.
        BindingContext = _viewModel = new PrintDestinationsViewModel();
    }
}
