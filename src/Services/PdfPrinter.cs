using Eureka.Models;

namespace Eureka.Services;

/// <summary>
/// One print on the platform's print service: the user picks the printer (and the pages, where the
/// restrictions let them), the pages are held to the restrictions and the printer to the server's
/// check, then the service prints. Every outcome but an error is a succeeded Result whose Status
/// tells it; a refused printer's reason is the Result's Message.
/// </summary>
public class PdfPrinter : IPdfPrinter
{
    /// <summary>
    /// The printer's options (as CUPS names them) that describe it to the server's printer check.
    /// </summary>
    public const string DescriptionOption = "printer-info";
    public const string PortOption = "device-uri";
    public const string DriverOption = "printer-make-and-model";

    private readonly IPrintService _service;
    private readonly ISelectPrintSettingsHandler _settingsHandler;
    private readonly IPrintingHandler _printingHandler;
    private readonly Guid _contentId;

    public PdfPrinter(IPrintService service, ISelectPrintSettingsHandler settingsHandler, IPrintingHandler printingHandler, Guid contentId)
    {
        _service = service;
        _settingsHandler = settingsHandler;
        _printingHandler = printingHandler;
        _contentId = contentId;
    }

    public async Task<Result<IPrintResponse>> BeginPrinting(PrintRequest printRequest)
    {
        try
        {
            // The printer check and the record of the print both need the server.
            if (ConnectivityOfflineAware.IsOffline)
                return Respond(PrintResponseStatus.CancelledByOffline);

            var restrictions = printRequest.Restrictions;
            bool isContent = printRequest.Destination == PrintDestination.DocumentContent;
            // Notes have no pages to pick, and a range the user may not change prints as a whole.
            bool pickPages = isContent && restrictions.UserPageRangeEnabled;
            var settings = await _settingsHandler.SelectPrintSettingsAsync(_service.GetPrinters(),
                pickPages ? printRequest.CurrentPage : null,
                pickPages ? restrictions.PageRangeMaxPage ?? printRequest.NumPages : null);
            if (settings?.Printer == null)
                return Respond(PrintResponseStatus.CancelledByUser);

            int? pageCount = null;
            if (isContent)
            {
                if (!pickPages)
                {
                    settings.StartPage = restrictions.PageRangeMinPage ?? 1;
                    settings.EndPage = restrictions.PageRangeMaxPage ?? printRequest.NumPages;
                }
                pageCount = settings.EndPage - settings.StartPage + 1;
                if (pageCount > restrictions.AvailablePagePrintCount)
                    return Respond(PrintResponseStatus.CancelledByPageCountExceeded, pageCount: pageCount);
            }

            var options = settings.Printer.Options ?? new Dictionary<string, string>();
            var printer = new ServiceIsPrinterAllowedRequest
            {
                PrinterName = settings.Printer.Name,
                PrinterDescription = options.GetValueOrDefault(DescriptionOption),
                PrinterPort = options.GetValueOrDefault(PortOption),
                PrinterDriver = options.GetValueOrDefault(DriverOption)
            };
            var allowed = await printRequest.IsPrinterAllowed(printer);
            if (!allowed.Succeeded)
                return Respond(PrintResponseStatus.CancelledByFailedPrinterRestrictionRequest, printer, pageCount, allowed.Message);
            if (!allowed.Value!.IsAllowed)
                return Respond(PrintResponseStatus.CancelledByRestrictedPrintDevice, printer, pageCount, allowed.Value.Reason);

            var notes = isContent ? null : await _printingHandler.GetDocumentNotes(_contentId);
            var response = await _service.PrintAsync(new ServicePrintRequest
            {
                Destination = printRequest.Destination,
                FilePath = printRequest.FilePath,
                DocumentTitle = printRequest.DocumentTitle,
                CurrentPage = printRequest.CurrentPage,
                AvailablePageCount = restrictions.AvailablePagePrintCount,
                PrintSettings = settings
            }, notes);
            return Result.Succeeded<IPrintResponse>(response);
        }
        catch (Exception ex)
        {
            return Result.Failed<IPrintResponse>(ex.Message);
        }
    }

    private static Result<IPrintResponse> Respond(PrintResponseStatus status, ServiceIsPrinterAllowedRequest? printer = null,
        int? pageCount = null, string? message = null) =>
        new Result<IPrintResponse>(true, new PrintServiceResponse
        {
            Status = status,
            AttemptedPageCount = pageCount,
            PrinterName = printer?.PrinterName,
            PrinterDescription = printer?.PrinterDescription,
            PrinterPort = printer?.PrinterPort,
            PrinterDriver = printer?.PrinterDriver
        }, message ?? "");

    public void Dispose()
    {
    }
}
