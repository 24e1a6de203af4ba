/*
 * The service's printer check request and reply; a refused reply carries a reason and the print
 * status that reports the refusal.
 */
using System.Text.Json.Serialization;

namespace Eureka.Models;

public class ServiceIsPrinterAllowedRequest : IIsPrinterAllowedRequest
{
    public string? PrinterName { get; set; }
    public string? PrinterDescription { get; set; }
    public string? PrinterPort { get; set; }
    public string? PrinterDriver { get; set; }
}

public class ServiceIsPrinterAllowedResponse
{
    public bool IsAllowed { get; set; }
    public string? Reason { get; set; }
    public PrintResponseStatus IsNotAllowedStatus { get; set; }
}
