using Eureka.Models;
using Eureka.Utils;
using Eureka.ViewModels;
using Eureka.Views;

namespace Eureka.Services;

/// <summary>
/// The viewer's print button: the print type and print settings modals, the print limits from the
/// document and the server's counts, the server's printer check, and the record of each print. The
/// print itself runs in a PdfPrinter on the platform's print service.
/// </summary>
public class DocumentPrintingHandler : ISelectPrintTypeHandler, ISelectPrintSettingsHandler, IPrintingHandler
{
    private readonly PdfViewerViewModel _viewModel;

    public DocumentPrintingHandler(PdfViewerViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public async Task PrintAsync(int currentPage)
    {
        var service = Application.Current?.Handler?.MauiContext?.Services.GetService(typeof(IPrintService)) as IPrintService;
        // Printing while the modals cover the viewer, so it stays loaded (PdfViewerPage.OnDisappearing).
        AppShellDataService.PrintingStatus = PrintStatus.Printing;
        try
        {
            var destination = await SelectPrintTypeAsync();
            if (destination == null)
                return;
            if (service == null)
            {
                await Shell.Current.DisplayAlert("Print", "No printers are available on this device.", "OK");
                return;
            }

            var request = new PrintRequest
            {
                Destination = destination.Value,
                FilePath = _viewModel.PdfUri!.LocalPath,
                DocumentTitle = _viewModel.PdfTitle,
                Restrictions = await GetPrintRestrictionsAsync(),
                CurrentPage = currentPage,
                NumPages = service.GetPageCount(_viewModel.PdfUri.LocalPath),
                IsPrinterAllowed = IsPrinterAllowedAsync
            };
            using var printer = new PdfPrinter(service, this, this, _viewModel.PdfContentId);
            await OnPrintResult(request, await printer.BeginPrinting(request));
        }
        finally
        {
            AppShellDataService.PrintingStatus = PrintStatus.FinishedPrinting;
        }
    }

    public async Task<PrintDestination?> SelectPrintTypeAsync()
    {
        AppShellDataService.PrintType = await ShowModalAsync<PrintDestination?>(() => Shell.Current.GoToAsync("PrintDestinations"));
        return AppShellDataService.PrintType;
    }

    public Task<PrintSettings?> SelectPrintSettingsAsync(List<PrinterInfo> availablePrinters, int? currentPage, int? maxPages)
    {
        AppShellDataService.AvailablePrinters = availablePrinters;
        return ShowModalAsync<PrintSettings?>(() =>
            Shell.Current.Navigation.PushModalAsync(new PrintSettingsPage(availablePrinters, currentPage, maxPages), false));
    }

    /// <summary>
    /// The modal sets its result and then closes itself; this returns once it has closed, so the
    /// next modal opens over the viewer.
    /// </summary>
    private static async Task<T> ShowModalAsync<T>(Func<Task> show)
    {
        var source = AppShellCoordinationService<T>.ResultSource = new TaskCompletionSource<T>();
        var closed = new TaskCompletionSource();
        EventHandler<ShellNavigatedEventArgs> onNavigated = (_, _) =>
        {
            if (source.Task.IsCompleted)
                closed.TrySetResult();
        };
        var shell = Shell.Current;
        shell.Navigated += onNavigated;
        try
        {
            await show();
            var result = await source.Task;
            await closed.Task;
            return result;
        }
        finally
        {
            shell.Navigated -= onNavigated;
        }
    }

    /// <summary>
    /// NumberOfPages: PrintCopies pages in all. PrintRange: PrintCopies copies of the range, each
    /// printed as a whole. None, or counts the server does not give, allow nothing.
    /// </summary>
    public async Task<PrintRestrictions> GetPrintRestrictionsAsync()
    {
        var document = _viewModel.DrmDocument!;
        int copies = document.PrintCopies ?? 0;
        if (document.PrintMode == PrintMode.NumberOfPages)
        {
            var printed = await HttpDocumentsService.GetPagesPrintedAsync(document.ContentId);
            if (printed.Succeeded)
                return new PrintRestrictions(copies, copies - printed.Value, true);
        }
        else if (document.PrintMode == PrintMode.PrintRange && TryParseRange(document.PrintRange, out int first, out int last))
        {
            var printed = await HttpDocumentsService.GetCopiesPrintedAsync(document.ContentId);
            int rangePages = last - first + 1;
            if (printed.Succeeded)
                return new PrintRestrictions(copies * rangePages, (copies - printed.Value) * rangePages, false, first, last);
        }
        return PrintRestrictions.DocumentPrintingDisallowed;
    }

    /// <summary>
    /// "N" or "A-B" with 1 &lt;= A &lt;= B.
    /// </summary>
    private static bool TryParseRange(string? range, out int first, out int last)
    {
        string[] parts = (range ?? "").Split('-');
        first = last = 0;
        return parts.Length <= 2 && int.TryParse(parts[0], out first) && int.TryParse(parts[^1], out last) &&
               first >= 1 && first <= last;
    }

    public async Task<Result<IsPrinterAllowedResponse>> IsPrinterAllowedAsync(IIsPrinterAllowedRequest request) =>
        await HttpDocumentsService.IsPrinterAllowedAsync(request);

    public Task<DocumentNotes> GetDocumentNotes(Guid contentId) => _viewModel.GetDocumentNotes(contentId);

    /// <summary>
    /// A printed document is recorded on the server, where it counts against the limits; what
    /// stopped a print is shown to the user.
    /// </summary>
    public async Task OnPrintResult(PrintRequest request, Result<IPrintResponse> result)
    {
        string? message = null;
        switch (result.Succeeded ? result.Value!.Status : (PrintResponseStatus?)null)
        {
            case null:
                message = $"The document could not be printed. {result.Message}";
                break;
            case PrintResponseStatus.DocumentPrinted when request.Destination == PrintDestination.DocumentContent:
                var recorded = await HttpDocumentsService.UpdatePagesPrinted(_viewModel.PdfContentId, result.Value!);
                if (!recorded.Succeeded)
                    AppLogger.Logger.Error("Print of document {0} not recorded: {1}", _viewModel.PdfContentId, recorded.Message);
                break;
            case PrintResponseStatus.CancelledByPageCountExceeded:
                message = $"Printing {result.Value!.AttemptedPageCount} page(s) would exceed the print limit of this document. " +
                          $"Pages left to print: {Math.Max(0, request.Restrictions.AvailablePagePrintCount)}.";
                break;
            case PrintResponseStatus.CancelledByOffline:
                message = "Printing needs a connection to the server.";
                break;
            case PrintResponseStatus.CancelledByRestrictedPrintDevice:
                message = $"The printer '{result.Value!.PrinterName}' may not be used. {result.Message}";
                break;
            case PrintResponseStatus.CancelledByFailedPrinterRestrictionRequest:
                message = $"The printer could not be checked. {result.Message}";
                break;
        }
        if (message != null)
            await Shell.Current.DisplayAlert("Print", message, "OK");
    }
}
