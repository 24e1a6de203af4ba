/*
 * Answers a printer check: whether it is allowed, with an optional reason.
 */
namespace Eureka.Models;

public class IsPrinterAllowedResponse
{
    public bool IsAllowed { get; set; }
    public string? Reason { get; set; }
}
