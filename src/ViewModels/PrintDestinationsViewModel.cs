/*
 * Backs a modal that asks whether to print the document itself or its page notes. The list offers
 * those two choices, with Document selected first. Accept hands back the selected value and Cancel
 * hands back null. Both go through CloseModal, which completes the result on the shared
 * coordination source and on ModalResult, then navigates back on the main thread.
 */
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.ViewModels
{
    public class PrintDestinationsViewModel : BaseViewModel
    {
        private readonly TaskCompletionSource<PrintDestination?> _modalResult;
        private Choice<PrintDestination> _selectedPrintType;
        public PrintDestinationsViewModel()
        {
            this.AvailablePrintDestinations =
            [
                new Choice<PrintDestination>(PrintDestination.DocumentContent, "Document"),
                new Choice<PrintDestination>(PrintDestination.DocumentNotes, "Page Notes")
            ];

            this.CancelCommand = new Command(async () => await this.ExecuteCancel());
            this.AcceptCommand = new Command(async () => await this.ExecuteAccept());

            // Defaults to the first choice, so accepting without changing the selection prints the
            // document.
            _selectedPrintType = this.AvailablePrintDestinations[0];
            _modalResult = new TaskCompletionSource<PrintDestination?>();
        }
        public Command CancelCommand { get; }
        public Command AcceptCommand { get; }
        public Task<PrintDestination?> ModalResult => _modalResult.Task;
        public List<Choice<PrintDestination>> AvailablePrintDestinations { get; }
        public Choice<PrintDestination> SelectedPrintType
        { 
            get => _selectedPrintType;
            set => SetProperty(ref _selectedPrintType, value);
        }
        private async Task ExecuteAccept()
        {
             await this.CloseModal(this.SelectedPrintType.Value);
        }

        private async Task ExecuteCancel()
        {
            await this.CloseModal(null);
        }
        private async Task CloseModal(PrintDestination? result)
        {
            // The result goes to the shared coordination source and to ModalResult. TrySetResult
            // ignores a second close.
            AppShellCoordinationService<PrintDestination?>.ResultSource.TrySetResult(result);
            // TrySetResult ignores any completion after the first, so a second close leaves the
            // first result in place.
            _modalResult.TrySetResult(result);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // GoToAsync is started without being awaited; only an exception thrown while
                // starting it is caught and logged.
                try{ Shell.Current.GoToAsync("..");}
                catch(Exception ex){AppLogger.Logger.Error(ex);}
            });
        }
    }
}
