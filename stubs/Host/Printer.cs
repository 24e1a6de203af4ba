// Host stand-in for the platform's print service (Eureka.Services.IPrintService): two printers with
// the options PdfPrinter reads (description, device URI, make and model), a document's page
// count, and a print that writes the pages (or notes) it was given to a file under the data folder
// (printer/job-NNNN.txt), prints a line, and reports what the printer reports.
using System.Text;
using System.Text.RegularExpressions;
using Eureka.Models;
using Eureka.Services;

namespace Host;

public sealed class HostPrintService : IPrintService
{
    public static readonly HostPrintService Instance = new();

    private readonly object _gate = new();
    private string _folder = "";

    /// <summary>Where the printed jobs go: the data folder's printer folder.</summary>
    public string Folder => _folder;

    internal void Open(string dataDir) => _folder = Path.Combine(dataDir, "printer");

    public List<PrinterInfo> GetPrinters() =>
    [
        Printer("Office Laser", true, "Office Laser, second floor", "usb://Office/Laser", "Generic PCL 6 Laser"),
        Printer("Microsoft Print to PDF", false, "Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF")
    ];

    private static PrinterInfo Printer(string name, bool isDefault, string info, string uri, string model) => new()
    {
        Name = name,
        Instance = "",
        IsDefault = isDefault,
        Options = new Dictionary<string, string>
        {
            [PdfPrinter.DescriptionOption] = info,
            [PdfPrinter.PortOption] = uri,
            [PdfPrinter.DriverOption] = model
        }
    };

    /// <summary>The page objects of the PDF.</summary>
    public int GetPageCount(string filePath) =>
        Regex.Matches(File.ReadAllText(filePath, Encoding.Latin1), @"/Type\s*/Page(?![A-Za-z])").Count;

    public Task<PrintServiceResponse> PrintAsync(ServicePrintRequest request, DocumentNotes? notes)
    {
        var settings = request.PrintSettings!;
        var printer = GetPrinters().Single(p => p.Name == settings.Printer!.Name);
        bool content = request.Destination == PrintDestination.DocumentContent;
        var text = new StringBuilder($"printer: {printer.Name}\ntitle: {request.DocumentTitle}\n");
        if (content)
            for (int page = settings.StartPage; page <= settings.EndPage; page++)
                text.Append($"page {page} of {Path.GetFileName(request.FilePath)}\n");
        else
            foreach (var note in notes?.PageNotes ?? [])
                text.Append($"notes of page {note.PageNumber}: {note.Note}\n");

        string file;
        lock (_gate)
        {
            Directory.CreateDirectory(_folder);
            file = Path.Combine(_folder, $"job-{Directory.GetFiles(_folder).Length + 1:D4}.txt");
            File.WriteAllText(file, text.ToString());
        }
        Console.WriteLine($"[printer] {printer.Name}: {request.DocumentTitle}, " +
                          $"{(content ? $"pages {settings.StartPage}-{settings.EndPage}" : "page notes")} -> {file}");
        return Task.FromResult(new PrintServiceResponse
        {
            Status = PrintResponseStatus.DocumentPrinted,
            AttemptedPageCount = content ? settings.EndPage - settings.StartPage + 1 : null,
            StartPage = content ? settings.StartPage : null,
            EndPage = content ? settings.EndPage : null,
            PrinterName = printer.Name,
            PrinterDescription = printer.Options![PdfPrinter.DescriptionOption],
            PrinterPort = printer.Options[PdfPrinter.PortOption],
            PrinterDriver = printer.Options[PdfPrinter.DriverOption]
        });
    }
}
