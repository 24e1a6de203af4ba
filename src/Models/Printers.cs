/*
 * Defines print modes, printer descriptions with optional key-value options, and chosen print
 * settings that pair a start and end page with a printer.
 */
using System.Collections.Generic;

namespace Eureka.Models;

public enum PrintMode
{
    None,
    NumberOfPages,
    PrintRange
}

public class PrinterInfo
{
    public string? Name { get; set; }
    public string? Instance { get; set; }
    public bool IsDefault { get; set; }
    public Dictionary<string, string>? Options { get; set; }
}

public class PrintSettings
{
    public int StartPage { get; set; }
    public int EndPage { get; set; }
    public PrinterInfo? Printer { get; set; }
}
