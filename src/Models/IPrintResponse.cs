/*
 * Reports a print attempt's outcome, page count and range, and printer; all but Status may be
 * null.
 */
namespace Eureka.Models;

public interface IPrintResponse
{
    PrintResponseStatus Status { get; }
    int? AttemptedPageCount { get; }
    int? StartPage { get; }
    int? EndPage { get; }

    string? PrinterName { get; }
    string? PrinterDescription { get; }
    string? PrinterPort { get; }
    string? PrinterDriver { get; }
}
