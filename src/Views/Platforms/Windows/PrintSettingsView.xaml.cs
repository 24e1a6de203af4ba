/*
 * Binds the print settings UI to a caller-supplied view model.
 */
using Eureka.Models;
using Eureka.ViewModels;

namespace Eureka.Views.Platforms.Windows;

public partial class PrintSettingsView : ContentView
{
    private readonly PrintSettingsViewModel _viewModel;
    public PrintSettingsView(PrintSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;

        // XAML bindings resolve against this injected instance.
        BindingContext = _viewModel;
    }
}
