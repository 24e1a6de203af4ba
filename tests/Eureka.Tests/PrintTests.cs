/*
 * Tests printing from the PDF viewer end to end. A test posts to the viewer's local print URL,
 * answers the print type and print settings modals on the UI thread, then checks the files the
 * host print service wrote and the jobs the server appended to print-jobs.jsonl. The post
 * completes only once the app has answered, so each test starts it without awaiting, drives the
 * modals, and awaits it afterwards. Because the jobs file is cleared around each test, print
 * limits depend only on the jobs a test seeds with Job.
 */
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
        // xUnit creates a new instance for each test, so every test starts with no recorded jobs.
        File.Delete(JobsFile);
    }

    /// <summary>The server's print jobs and the last access the opened documents left.</summary>
    public void Dispose()
    {
        // Dispose runs after each test and clears both files.
        File.Delete(JobsFile);
        File.Delete(Path.Combine(_server.DataDir, "last-accessed.json"));
    }

    private string JobsFile => Path.Combine(_server.DataDir, "print-jobs.jsonl");

    /// <summary>
    /// Blank lines are skipped; each remaining line is one job as JSON.
    /// </summary>
    private JsonNode[] RecordedJobs() => File.Exists(JobsFile)
        ? File.ReadAllLines(JobsFile).Where(l => l.Length > 0).Select(l => JsonNode.Parse(l)!).ToArray()
        : [];

    /// <summary>
    /// Sorted by name for a stable order; an absent folder means nothing was printed.
    /// </summary>
    private static string[] Printed(AppHost host) => Directory.Exists(HostPrintService.Instance.Folder)
        ? Directory.GetFiles(HostPrintService.Instance.Folder).Order().Select(File.ReadAllText).ToArray()
        : [];

    /// <summary>The viewer's print button, as the page posts it; completes when the app has answered.</summary>
    private static Task<HttpResponseMessage> PressPrintAsync(Uri viewer, int page) =>
        new HttpClient().PostAsync(new Uri(viewer, $"/eureka/print/{page}"), new StringContent(""));

    /// <summary>Picks "Document" or "Page Notes" in the print type modal by its label, or cancels it (null).</summary>
    private static async Task ChooseTypeAsync(AppHost host, string? type)
    {
        var page = await host.WaitForCurrentPageAsync<PrintDestinationsPage>();
        // The modal hosts its platform view inside PlatformViewContainer, and the controls live in
        // that view.
        var view = await host.RunOnUiAsync(() => (PrintDestinationsView)AppDriver.Find<ContentView>(page, "PlatformViewContainer").Content);
        if (type != null)
            await host.RunOnUiAsync(() => Pick(AppDriver.Find<Picker>(view, "Picker"), type));
        // OK or Cancel is found by its text inside the platform view.
        await AppDriver.ClickAsync(host, view, type == null ? "Cancel" : "OK");
        // The page's own result completes with the choice too.
        Assert.Equal(type == null, await page.ModalResult.WaitAsync(AppHost.DefaultTimeout) == null);
    }

    /// <summary>
    /// A label not in Items gives IndexOf -1, which leaves the picker with nothing selected.
    /// </summary>
    private static void Pick(Picker picker, string label) => picker.SelectedIndex = picker.Items.IndexOf(label);

    /// <summary>
    /// In the print settings modal: the page set (by its label), a range, the printer; Print. Returns
    /// whether the page set was offered.
    /// </summary>
    private static async Task<bool> ChooseSettingsAsync(AppHost host, string? pageSet = null, string? range = null, string? printer = null)
    {
        var page = await host.WaitForCurrentPageAsync<PrintSettingsPage>();
        var view = await host.RunOnUiAsync(() => (PrintSettingsView)AppDriver.Find<ContentView>(page, "PlatformViewContainer").Content);
        // All choices and the visibility check run in one UI-thread call before Print is clicked.
        bool offered = await host.RunOnUiAsync(() =>
        {
            if (pageSet != null)
                Pick(AppDriver.Find<Picker>(view, "PageSetPicker"), pageSet);
            if (range != null)
                view.GetVisualTreeDescendants().OfType<Entry>().Single().Text = range;
            if (printer != null)
                Pick(AppDriver.Find<Picker>(view, "PrinterPicker"), printer);
            // A hidden page-set picker means the document's allowance fixes the pages, as the
            // Study Notes test relies on.
            return AppDriver.Find<Picker>(view, "PageSetPicker").IsVisible;
        });
        await AppDriver.ClickAsync(host, view, "Print");
        return offered;
    }

    /// <summary>Presses Print, picks the type and the settings, and waits for the app's answer.</summary>
    private static async Task<bool> PrintAsync(AppHost host, Uri viewer, string type, string? pageSet = null, string? range = null,
        string? printer = null)
    {
        // Started before the modals exist, because the app shows them while answering this
        // request.
        var print = PressPrintAsync(viewer, 1);
        await ChooseTypeAsync(host, type);
        bool offered = await ChooseSettingsAsync(host, pageSet, range, printer);
        Assert.True((await print).IsSuccessStatusCode);
        return offered;
    }

    /// <summary>The print's alert, which it shows before it answers.</summary>
    private static async Task<string> AlertOfAsync(Func<Task> print)
    {
        // Cleared first so Single sees only the alerts this print shows.
        Dialogs.Clear();
        await print();
        // Fails unless exactly one alert titled Print was shown.
        return Assert.Single(Dialogs.Shown, d => d.Title == "Print").Message!;
    }

    /// <summary>
    /// One line of print-jobs.jsonl in the server's form, used to seed earlier usage for user 1,
    /// the account the tests sign in with.
    /// </summary>
    private static string Job(string contentId, string pages, int count) =>
        $"{{\"UserId\":1,\"ContentId\":\"{contentId}\",\"Pages\":\"{pages}\",\"PageCount\":{count}}}";

    [Fact]
    public async Task PrintsTheChosenPagesOnTheChosenPrinterAndRecordsThem()
    {
        await using var host = await AppDriver.StartAsync();
        var viewer = await AppDriver.OpenViewerAsync(host, await AppDriver.SignInAsync(host), AppDriver.FieldGuideId);

        // Cancelled at the print type: nothing printed, the viewer stays.
        var cancelled = PressPrintAsync(viewer, 1);
        await ChooseTypeAsync(host, null);
        Assert.True((await cancelled).IsSuccessStatusCode);

        // Current (1) is the page the print URL named.
        Assert.True(await PrintAsync(host, viewer, "Document", pageSet: "Current (1)", printer: "Office Laser"));
        var printed = Assert.Single(Printed(host));
        Assert.Contains("printer: Office Laser", printed);
        Assert.Contains("page 1 of", printed);
        var job = Assert.Single(RecordedJobs());
        // 1-1: the current page alone.
        Assert.Equal("1-1", (string?)job["Pages"]);
        // The chosen printer's port is recorded with the job.
        Assert.Equal("usb://Office/Laser", (string?)job["PrinterPort"]);
        Assert.Equal("WinUI", (string?)job["UserPlatform"]);
        // Printing leaves the user on the viewer.
        await host.WaitForCurrentPageAsync<PdfViewerPage>();
    }

    [Fact]
    public async Task ARangeOutsideTheDocumentIsRefusedWithTheModalKeptOpen()
    {
        await using var host = await AppDriver.StartAsync();
        var viewer = await AppDriver.OpenViewerAsync(host, await AppDriver.SignInAsync(host), AppDriver.FieldGuideId);
        Dialogs.Clear();
        var print = PressPrintAsync(viewer, 1);
        await ChooseTypeAsync(host, "Document");
        // 7-8 lies past the Field Guide's 5 pages.
        await ChooseSettingsAsync(host, pageSet: "Range", range: "7-8");
        Assert.Equal("Please enter a valid page range.", (await Dialogs.WaitForAsync()).Message);

        var settings = await host.WaitForCurrentPageAsync<PrintSettingsPage>();
        // Cancelling the settings page after the error lets the pending post complete.
        await AppDriver.ClickAsync(host, settings, "Cancel");
        Assert.True((await print).IsSuccessStatusCode);
        Assert.Empty(Printed(host));
        Assert.Empty(RecordedJobs());
    }

    [Fact]
    public async Task EachPrintModeHoldsPrintsToItsLimit()
    {
        // Used so far: 4 of the Field Guide's 5 pages, and 1 of the Study Notes' 2 copies of pages 1-2.
        File.WriteAllLines(JobsFile, [Job(AppDriver.FieldGuideId, "1-4", 4), Job(AppDriver.StudyNotesId, "1-2", 2)]);
        await using var host = await AppDriver.StartAsync();
        var documents = await AppDriver.SignInAsync(host);
        var viewer = await AppDriver.OpenViewerAsync(host, documents, AppDriver.StudyNotesId);

        // The range prints as a whole: no page set is offered, and "All" is not all 3 pages.
        Assert.False(await PrintAsync(host, viewer, "Document"));
        // The recorded job covers pages 1-2 as one unit.
        Assert.Equal("1-2", (string?)RecordedJobs()[^1]["Pages"]);
        // That print used the Study Notes' second copy, so the next one is refused with zero pages
        // left.
        Assert.Contains("Pages left to print: 0", await AlertOfAsync(() => PrintAsync(host, viewer, "Document")));

        // Leaves the viewer through its own back URL, as the page's back button posts it.
        await new HttpClient().PostAsync(new Uri(viewer, "/eureka/back"), new StringContent(""));
        await host.WaitForCurrentPageAsync<DocumentsPage>();
        viewer = await AppDriver.OpenViewerAsync(host, documents, AppDriver.FieldGuideId);
        // With 4 of 5 pages used, All offers only 1-1, the single page left.
        Assert.True(await PrintAsync(host, viewer, "Document", pageSet: "All (1-1)"));
        Assert.Contains("Pages left to print: 0", await AlertOfAsync(() => PrintAsync(host, viewer, "Document", pageSet: "All (1-1)")));

        // Two seeded jobs plus the two accepted prints; refused prints record nothing.
        Assert.Equal(4, RecordedJobs().Length);
        // Two printed files: the refused prints wrote none.
        Assert.Equal(2, Printed(host).Length);
    }

    [Fact]
    public async Task VirtualPrintersAreRefusedAndPrintingNeedsTheServer()
    {
        await using var host = await AppDriver.StartAsync();
        var viewer = await AppDriver.OpenViewerAsync(host, await AppDriver.SignInAsync(host), AppDriver.FieldGuideId);

        // A virtual printer is refused after the settings are chosen, before anything is printed
        // or recorded.
        string refused = await AlertOfAsync(() => PrintAsync(host, viewer, "Document", printer: "Microsoft Print to PDF"));
        Assert.Contains("Printing to a file or a virtual printer is not allowed", refused);

        await host.RunOnUiAsync(() => Network.SetOnline(false));
        try
        {
            // Offline, the refusal comes right after the type is chosen, so no settings modal is
            // answered.
            Assert.Equal("Printing needs a connection to the server.", await AlertOfAsync(async () =>
            {
                var print = PressPrintAsync(viewer, 1);
                await ChooseTypeAsync(host, "Document");
                await print;
            }));
        }
        finally
        {
            // Restores the global network state even if the assert failed.
            await host.RunOnUiAsync(() => Network.SetOnline(true));
        }
        Assert.Empty(Printed(host));
        Assert.Empty(RecordedJobs());
    }

    [Fact]
    public async Task PageNotesPrintOutsideTheDocumentsLimitAndAreNotRecorded()
    {
        // All 5 Field Guide pages are already used.
        File.WriteAllLines(JobsFile, [Job(AppDriver.FieldGuideId, "1-5", 5)]);
        await using var host = await AppDriver.StartAsync();
        var documents = await AppDriver.SignInAsync(host);
        await Eureka.Services.FileSystemAnnotationsService.SavePageNotesAsync(Guid.Parse(AppDriver.FieldGuideId),
            [new Eureka.Models.PageNote { Id = "n1", PageNumber = 1, Note = "Terns nest here", EditDate = DateTime.UtcNow }]);
        var viewer = await AppDriver.OpenViewerAsync(host, documents, AppDriver.FieldGuideId);

        // Page notes offer no page set.
        Assert.False(await PrintAsync(host, viewer, "Page Notes"));
        Assert.Contains("notes of page 1: Terns nest here", Assert.Single(Printed(host)));
        // Still only the seeded job: notes are not recorded and do not count against the limit.
        Assert.Single(RecordedJobs());
    }
}
