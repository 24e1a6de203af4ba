/*
 * Asks whether to print content or notes; null means no choice.
 */
using Eureka.Models;

namespace Eureka.Services;

public interface ISelectPrintTypeHandler
{
    Task<PrintDestination?> SelectPrintTypeAsync();
}
