using System.Text.Json.Nodes;
using Eureka.Views;
using Eureka.Views.Platforms.Windows;
using Host;

namespace Eureka.Tests;

[Collection(AppCollection.Name)]
public class PrintTests : IDisposable
{
    private readonly ContentServer _server;

    public PrintTests(ContentServer server)
    {
        _server = server;
        File.Delete(JobsFile);
    }

    /// <summary>The server's print jobs and the last access the opened documents left.</summary>
    public void Dispose()
    {
        File.Delete(JobsFile);
        File.Delete(Path.Combine(_server.DataDir, "last-accessed.json"));
    }

    private const string FieldGuideId = "3f2b8c1e-5a47-4d2e-9b61-0c7d4e8a1f01";
    private const string StudyNotesId = "8d4e2f70-1c3b-4a9e-b5d2-6f0a9c3e7b02";

    private string JobsFile => Path.Combine(_server.DataDir, "print-jobs.jsonl");

    private JsonNode[] RecordedJobs() => File.Exists(JobsFile)
        ? File.ReadAllLines(JobsFile).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!).ToArray()
        : [];

    private static string[] Printed(AppHost host) => Directory.Exists(HostPrintService.Instance.Folder)
        ? Directory.GetFiles(HostPrintService.Instance.Folder).Order().Select(File.ReadAllText).ToArray()
        : [];

    /// <summary>Taps the document's row and returns the viewer's local address once it is loaded.</summary>
    private static async Task<string> OpenViewerAsync(AppHost host, DocumentsPage documents, string title)
    {
        var vm = (Eureka.ViewModels.DocumentsViewModel)documents.BindingContext;
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => !vm.IsBusy && vm.Documents.Any(d => d.Title == title)));
        await host.RunOnUiAsync(() => AppDriver.Find<CollectionView>(documents, "DocumentsCollectionView").SelectedItem =
            vm.Documents.Single(d => d.Title == title));
        var viewer = await host.WaitForCurrentPageAsync<PdfViewerPage>();
        string url = "";
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() =>
            (url = (AppDriver.Find<WebView>(viewer, "MyWebView").Source as UrlWebViewSource)?.Url ?? "") != ""));
        return url.Replace("viewer.html", "");
    }

    /// <summary>The viewer's print button, as the page posts it; completes when the app has answered.</summary>
    private static Task<HttpResponseMessage> PressPrintAsync(string baseUrl, int page) =>
        new HttpClient().PostAsync($"{baseUrl}eureka/print/{page}", new StringContent(""));

    private static async Task ClickAsync(AppHost host, Element root, string text) =>
        await AppDriver.ClickAsync(host, root.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text));

    /// <summary>Picks "Document" or "Page Notes" in the print type modal by its label, or cancels it (null).</summary>
    private static async Task ChooseTypeAsync(AppHost host, string? type)
    {
        var page = await host.WaitForCurrentPageAsync<PrintDestinationsPage>();
        var view = await host.RunOnUiAsync(() => (PrintDestinationsView)AppDriver.Find<ContentView>(page, "PlatformViewContainer").Content);
        if (type != null)
            await host.RunOnUiAsync(() => Pick(AppDriver.Find<Picker>(view, "Picker"), type));
        await ClickAsync(host, view, type == null ? "Cancel" : "OK");
    }

    private static void Pick(Picker picker, string label) => picker.SelectedIndex = picker.Items.IndexOf(label);

    /// <summary>
    /// In the print settings modal: the page set (by its label), a range, the printer; Print. Returns
    /// whether the page set was offered.
    /// </summary>
    private static async Task<bool> ChooseSettingsAsync(AppHost host, string? pageSet = null, string? range = null, string? printer = null)
    {
        var page = await host.WaitForCurrentPageAsync<PrintSettingsPage>();
        var view = await host.RunOnUiAsync(() => (PrintSettingsView)AppDriver.Find<ContentView>(page, "PlatformViewContainer").Content);
        bool offered = await host.RunOnUiAsync(() =>
        {
            if (pageSet != null)
                Pick(AppDriver.Find<Picker>(view, "PageSetPicker"), pageSet);
            if (range != null)
                view.GetVisualTreeDescendants().OfType<Entry>().Single().Text = range;
            if (printer != null)
                Pick(AppDriver.Find<Picker>(view, "PrinterPicker"), printer);
            return AppDriver.Find<Picker>(view, "PageSetPicker").IsVisible;
        });
        await ClickAsync(host, view, "Print");
        return offered;
    }

    /// <summary>Presses Print, picks the type and the settings, and waits for the app's answer.</summary>
    private static async Task<bool> PrintAsync(AppHost host, string baseUrl, string type, string? pageSet = null, string? range = null,
        string? printer = null)
    {
        var print = PressPrintAsync(baseUrl, 1);
        await ChooseTypeAsync(host, type);
        bool offered = await ChooseSettingsAsync(host, pageSet, range, printer);
        Assert.True((await print).IsSuccessStatusCode);
        return offered;
    }

    /// <summary>The print's alert, which it shows before it answers.</summary>
    private static async Task<string> AlertOfAsync(Func<Task> print)
    {
        Dialogs.Clear();
        await print();
        return Assert.Single(Dialogs.Shown, d => d.Title == "Print").Message!;
    }

    private static string Job(string contentId, string pages, int count) =>
        $"{{\"UserId\":1,\"ContentId\":\"{contentId}\",\"Pages\":\"{pages}\",\"PageCount\":{count}}}";

    [Fact]
    public async Task PrintsTheChosenPagesOnTheChosenPrinterAndRecordsThem()
    {
        await using var host = await AppDriver.StartAsync();
        string baseUrl = await OpenViewerAsync(host, await AppDriver.SignInAsync(host), "Field Guide to Coastal Birds");

        // Cancelled at the print type: nothing printed, the viewer stays.
        var cancelled = PressPrintAsync(baseUrl, 1);
        await ChooseTypeAsync(host, null);
        Assert.True((await cancelled).IsSuccessStatusCode);

        Assert.True(await PrintAsync(host, baseUrl, "Document", pageSet: "Current (1)", printer: "Office Laser"));
        var printed = Assert.Single(Printed(host));
        Assert.Contains("printer: Office Laser", printed);
        Assert.Contains("page 1 of", printed);
        var job = Assert.Single(RecordedJobs());
        Assert.Equal("1-1", (string?)job["Pages"]);
        Assert.Equal("usb://Office/Laser", (string?)job["PrinterPort"]);
        Assert.Equal("WinUI", (string?)job["UserPlatform"]);
        await host.WaitForCurrentPageAsync<PdfViewerPage>();
    }

    [Fact]
    public async Task EachPrintModeHoldsPrintsToItsLimit()
    {
        // Used so far: 4 of the Field Guide's 5 pages, and 1 of the Study Notes' 2 copies of pages 1-2.
        File.WriteAllLines(JobsFile, [Job(FieldGuideId, "1-4", 4), Job(StudyNotesId, "1-2", 2)]);
        await using var host = await AppDriver.StartAsync();
        var documents = await AppDriver.SignInAsync(host);
        string baseUrl = await OpenViewerAsync(host, documents, "Study Notes in Statistics");

        // The range prints as a whole: no page set is offered, and "All" is not all 3 pages.
        Assert.False(await PrintAsync(host, baseUrl, "Document"));
        Assert.Equal("1-2", (string?)RecordedJobs()[^1]["Pages"]);
        Assert.Contains("Pages left to print: 0", await AlertOfAsync(() => PrintAsync(host, baseUrl, "Document")));

        await new HttpClient().PostAsync(baseUrl + "eureka/back", new StringContent(""));
        await host.WaitForCurrentPageAsync<DocumentsPage>();
        baseUrl = await OpenViewerAsync(host, documents, "Field Guide to Coastal Birds");
        Assert.True(await PrintAsync(host, baseUrl, "Document", pageSet: "All (1-1)"));
        Assert.Contains("Pages left to print: 0", await AlertOfAsync(() => PrintAsync(host, baseUrl, "Document", pageSet: "All (1-1)")));

        Assert.Equal(4, RecordedJobs().Length);
        Assert.Equal(2, Printed(host).Length);
    }

    [Fact]
    public async Task VirtualPrintersAreRefusedAndPrintingNeedsTheServer()
    {
        await using var host = await AppDriver.StartAsync();
        string baseUrl = await OpenViewerAsync(host, await AppDriver.SignInAsync(host), "Field Guide to Coastal Birds");

        string refused = await AlertOfAsync(() => PrintAsync(host, baseUrl, "Document", printer: "Microsoft Print to PDF"));
        Assert.Contains("Printing to a file or a virtual printer is not allowed", refused);

        await host.RunOnUiAsync(() => Network.SetOnline(false));
        try
        {
            Assert.Equal("Printing needs a connection to the server.", await AlertOfAsync(async () =>
            {
                var print = PressPrintAsync(baseUrl, 1);
                await ChooseTypeAsync(host, "Document");
                await print;
            }));
        }
        finally
        {
            await host.RunOnUiAsync(() => Network.SetOnline(true));
        }
        Assert.Empty(Printed(host));
        Assert.Empty(RecordedJobs());
    }

    [Fact]
    public async Task PageNotesPrintOutsideTheDocumentsLimitAndAreNotRecorded()
    {
        File.WriteAllLines(JobsFile, [Job(FieldGuideId, "1-5", 5)]);
        await using var host = await AppDriver.StartAsync();
        var documents = await AppDriver.SignInAsync(host);
        await Eureka.Services.FileSystemAnnotationsService.SavePageNotesAsync(Guid.Parse(FieldGuideId),
            [new Eureka.Models.PageNote { Id = "n1", PageNumber = 1, Note = "Terns nest here", EditDate = DateTime.UtcNow }]);
        string baseUrl = await OpenViewerAsync(host, documents, "Field Guide to Coastal Birds");

        Assert.False(await PrintAsync(host, baseUrl, "Page Notes"));
        Assert.Contains("notes of page 1: Terns nest here", Assert.Single(Printed(host)));
        Assert.Single(RecordedJobs());
    }
}
