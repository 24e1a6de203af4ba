/*
 * Hosts a print-settings dialog. The page builds one view model, shares it with a platform view,
 * and exposes its ModalResult so callers can await the chosen settings.
 */
using System.Collections.Generic;
using Eureka.Models;
using Eureka.ViewModels;
using Eureka.Views.Platforms.Windows;

namespace Eureka.Views;

public partial class PrintSettingsPage : ContentPage
{
    private readonly PrintSettingsViewModel _viewModel;
    public Task<PrintSettings> ModalResult => _viewModel.ModalResult;

    private void PlatformInitialize(PrintSettingsViewModel vm)
    {
        PlatformViewContainer.Content = new PrintSettingsView(vm);
    }

    public PrintSettingsPage(List<PrinterInfo> availablePrinters, int? currentPage, int? maxPages)
    {
        InitializeComponent();

        _viewModel = new PrintSettingsViewModel();
        // Init gets the printers and page numbers before the page or the view binds to the model.
        _viewModel.Init(availablePrinters, currentPage, maxPages);
        BindingContext = _viewModel;

        PlatformInitialize(_viewModel);
    }
}
