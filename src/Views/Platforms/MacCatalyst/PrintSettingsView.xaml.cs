/*
 * Drives page-set and printer choice on Mac Catalyst with action sheets rather than pickers. The
 * view model is injected, set as binding context, and its ModalResult is forwarded to parent
 * pages. Each handler lists labels or names and maps the pick back to the first matching item. It
 * then writes that item to the view model and shows it as the button text. Both buttons are
 * exposed so a host page can reach them.
 */
using CommunityToolkit.Maui.Behaviors;
using Eureka.Models;
using Eureka.Utils;
using Eureka.ViewModels;

namespace Eureka.Views.Platforms.MacCatalyst;

public partial class PrintSettingsView : ContentView
{
    private readonly PrintSettingsViewModel _viewModel;

    public Button ViewPageSetButton => PageSetButton;
    public Button ViewPrinterButton => PrinterButton;

    public PrintSettingsView(PrintSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = _viewModel;
    }

    // Exposes the ViewModel's modal result so parent pages can subscribe to it.
    public Task<PrintSettings?> ModalResult => _viewModel.ModalResult;

    private async void OnPageSetClicked(object? sender, EventArgs e)
    {
        try
        {
            var labels = _viewModel.AvailablePageSets.Select(p => p.Label).ToArray();

            var selectedLabel = await Shell.Current.DisplayActionSheet("Select Page Set", "Cancel", null, labels);

            if (string.IsNullOrEmpty(selectedLabel) || selectedLabel == "Cancel")
                return;

            var selectedItem = _viewModel.AvailablePageSets.FirstOrDefault(p => p.Label == selectedLabel);
            if (selectedItem == null)
                return;

            _viewModel.SelectedPageSet = selectedItem;
            PageSetButton.Text = selectedItem.Label;

            // Handle PageRange by pre-filling values when first toggled
            if (selectedItem.Type == PageSetType.PageRange)
            {
                // Only an empty or whitespace range is filled, so a range the user typed earlier
                // is kept; for example, CurrentPage 3 and MaxPage 10 give "3-10".
                if (string.IsNullOrWhiteSpace(_viewModel.PageRange))
                {
                    _viewModel.PageRange = $"{_viewModel.CurrentPage}-{_viewModel.MaxPage}";
                }

                // Raises the change notification on this view itself, using the view model's
                // property name.
                OnPropertyChanged(nameof(PrintSettingsViewModel.ShowPageRangeEntry));
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
        }
    }

    /// <summary>
    /// Every error is caught and logged here, because an exception thrown from an async void
    /// handler would reach no caller.
    /// </summary>
    private async void OnPrinterClicked(object? sender, EventArgs e)
    {
        try
        {
            var labels = _viewModel.AvailablePrinters.Select(p => p.Name).ToArray();

            var selectedLabel = await Shell.Current.DisplayActionSheet("Select Printer", "Cancel", null, labels);

            if (string.IsNullOrEmpty(selectedLabel) || selectedLabel == "Cancel")
                return;

            // Printers are matched by Name, so when two printers share a name the first one is
            // always chosen.
            var selectedPrinter = _viewModel.AvailablePrinters.FirstOrDefault(p => p.Name == selectedLabel);
            if (selectedPrinter == null)
                return;

            _viewModel.SelectedPrinter = selectedPrinter;
            PrinterButton.Text = selectedLabel;
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
        }
    }
}
