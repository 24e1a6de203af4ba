/*
 * Carries a print job to the platform print service and its answer back. The request names what to
 * print, the file, the current and available page counts, and the chosen settings. The response
 * reports the outcome together with the printer and the page range used.
 */
using System.Text.Json.Serialization;

namespace Eureka.Models;

#region PrintServiceRequest

public class ServicePrintRequest
{
    public PrintDestination Destination { get; set; }
    public string? FilePath { get; set; }
    public string? DocumentTitle { get; set; }
    public string? DocumentKey { get; set; }
    public string? AnnotationsPath { get; set; }
    public int CurrentPage { get; set; }
    public int AvailablePageCount { get; set; }
    public PrintSettings? PrintSettings { get; set; }
}
#endregion

public class PrintServiceResponse : IPrintResponse
{
    public PrintResponseStatus Status { get; set; }
    public int? AttemptedPageCount { get; set; }
    public string? PrinterName { get; set; }
    public string? PrinterDescription { get; set; }
    public string? PrinterPort { get; set; }
    public string? PrinterDriver { get; set; }
    public int? StartPage { get; set; }
    public int? EndPage { get; set; }
}
