/*
 * Lets the user choose a print destination on Mac Catalyst through an action sheet rather than a
 * bound picker. The view creates its own view model, uses it as binding context and forwards its
 * ModalResult. When the user picks an entry, the view sets SelectedPrintType and then runs
 * AcceptCommand if it can execute.
 */
using CommunityToolkit.Maui.Behaviors;
using Eureka.ViewModels;
using Eureka.Utils;
using Eureka.Models;


namespace Eureka.Views.Platforms.MacCatalyst;

public partial class PrintDestinationsView : ContentView
{
    private readonly PrintDestinationsViewModel _viewModel;

    public PrintDestinationsView()
    {
        InitializeComponent();
        BindingContext = _viewModel = new PrintDestinationsViewModel();
    }

    // Exposes the ViewModel's modal result so parent pages can subscribe to it.
    public Task<PrintDestination?> ModalResult => _viewModel.ModalResult;

    private async void OnPickerClicked(object? sender, EventArgs e)
    {
        try
        {
            var labels = _viewModel.AvailablePrintDestinations.Select(p => p.Label).ToArray();

            var selectedLabel = await Shell.Current.DisplayActionSheet("What would you like to print?", "Cancel", null, labels);

            // A dismissed sheet returns null or the cancel text, and either case leaves the
            // selection unchanged.
            if (string.IsNullOrEmpty(selectedLabel) || selectedLabel == "Cancel")
                return;

            // Items are matched by label, so when two destinations share a label the first one is
            // always chosen.
            var selectedItem = _viewModel.AvailablePrintDestinations.FirstOrDefault(p => p.Label == selectedLabel);
            if (selectedItem == null)
                return;

            _viewModel.SelectedPrintType = selectedItem;

            // Trigger accept automatically on selection
            if (_viewModel.AcceptCommand.CanExecute(null))
                _viewModel.AcceptCommand.Execute(null);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex);
        }
    }
}
