/*
 * Describes a printer by name, description, port and driver for permission checks.
 */
namespace Eureka.Models;

public interface IIsPrinterAllowedRequest
{
    string PrinterName { get; }
    string PrinterDescription { get; }
    string PrinterPort { get; }
    string PrinterDriver { get; }
}
