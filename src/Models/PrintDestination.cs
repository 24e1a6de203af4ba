/*
 * Chooses whether to print document content or notes, and lists how a print attempt ended.
 */
namespace Eureka.Models;

public enum PrintDestination
{
    DocumentContent,
    DocumentNotes
}

public enum PrintResponseStatus
{
    DocumentPrinted,
    CancelledByUser,
    CancelledByPageCountExceeded,
    CancelledByOffline,
    CancelledByRestrictedPrintDevice,
    CancelledByFailedPrinterRestrictionRequest
}
