using Eureka.Models;

namespace Eureka.Services;

public enum PrintStatus
{
    NotPrinting,
    Printing,
    FinishedPrinting
}

/// <summary>
/// Print limits, printer checks and notes retrieval that a printer implementation uses.
/// </summary>
public interface IPrintingHandler
{
    Task<PrintRestrictions> GetPrintRestrictionsAsync();
    Task<Result<IsPrinterAllowedResponse>> IsPrinterAllowedAsync(IIsPrinterAllowedRequest request);
    Task<DocumentNotes> GetDocumentNotes(Guid contentId);
    Task OnPrintResult(PrintRequest request, Result<IPrintResponse> result);
}

public interface IPdfPrinter : IDisposable
{
    /// <summary>
    /// A print run's outcome is returned as a Result.
    /// </summary>
    Task<Result<IPrintResponse>> BeginPrinting(PrintRequest printRequest);
}

/// <summary>
/// The platform's print service, registered by the platform (here the host stand-in): its printers,
/// the page count of a document to print, and the print itself, reported as the printer reports it.
/// PdfPrinter prints through it.
/// </summary>
public interface IPrintService
{
    List<PrinterInfo> GetPrinters();
    int GetPageCount(string filePath);
    /// <summary>
    /// Prints the pages of request.PrintSettings, or the notes when Destination is DocumentNotes.
    /// </summary>
    Task<PrintServiceResponse> PrintAsync(ServicePrintRequest request, DocumentNotes? notes);
}
