/*
 * Asks for print settings from the given printers; null means none chosen.
 */
using Eureka.Models;

namespace Eureka.Services;

public interface ISelectPrintSettingsHandler
{
    Task<PrintSettings?> SelectPrintSettingsAsync(List<PrinterInfo> availablePrinters, int? currentPage, int? maxPages);
}
