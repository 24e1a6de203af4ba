/*
 * Chooses which pages to act on: all, the current one or a range.
 */
namespace Eureka.ViewModels;

public enum PageSetType
{
    AllPages,
    CurrentPage,
    PageRange
}
