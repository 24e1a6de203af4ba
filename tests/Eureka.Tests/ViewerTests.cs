/*
 * Tests the PDF viewer through the requests its web content would make, since the host has no web
 * view. Each test opens the Field Guide through AppDriver, reads the viewer's address from the
 * page's WebView, and uses the Viewer record to fetch the page's HTML or post to the app's
 * /eureka/ endpoints for page changes, annotations, bookmarks, notes, feedback and the annotation
 * list. A toolbar request stays unanswered while the app shows its modal page, so a test starts
 * the request, drives the modal and then awaits the reply. Results are checked in the app's data
 * directory and local indexes and in the ContentServer's blob and feedback files; DeleteBlob
 * clears the blob first, because tests share it.
 */
using System.Reflection;
using Eureka.Models;
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

/// <summary>
/// The document viewer. The host has no web view: a test reads the viewer page's address from the
/// page's WebView and makes the requests the page (and the renderer in it) would make.
/// </summary>
[Collection(AppCollection.Name)]
public class ViewerTests
{
    /// <summary>
    /// XFDF with three annotations on pages 0, 1 and 2; tests replace "Plover" to make a later edit
    /// and look for the new text in the uploaded blob.
    /// </summary>
    private const string Xfdf = "<xfdf xmlns=\"http://ns.adobe.com/xfdf/\"><annots>" +
        "<highlight page=\"2\" name=\"hl-1\"><contents>Plover markings</contents></highlight>" +
        "<text page=\"0\" name=\"note-1\"><contents>Check the cover</contents></text>" +
        "<ink page=\"1\" name=\"ink-1\"/></annots></xfdf>";

    /// <summary>
    /// Bookmark titles keyed by page number; the second title holds "&lt;/script&gt;", so a test
    /// can check that the text does not end the page's settings script early.
    /// </summary>
    private const string Bookmarks = "{\"3\":\"Waders\",\"5\":\"Terns </script> gulls\"}";

    /// <summary>
    /// One HttpClient shared by every request of every test.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly ContentServer _server;

    public ViewerTests(ContentServer server) => _server = server;

    /// <summary>The viewer as the web view has it: its page's address, and the app's controller.</summary>
    private sealed record Viewer(Uri Url)
    {
        public Task<string> HtmlAsync() => Http.GetStringAsync(Url);

        public async Task PostAsync(string path, string body = "")
        {
            // Posts to /eureka/{path} on the viewer's own host and port, and throws on any status
            // that is not a success.
            using var response = await Http.PostAsync(new Uri(Url, "/eureka/" + path), new StringContent(body));
            response.EnsureSuccessStatusCode();
        }

        /// <summary>A toolbar button's request, answered only once the app's modal has closed.</summary>
        public Task<HttpResponseMessage> ButtonAsync(string path, string body = "") =>
            Http.PostAsync(new Uri(Url, "/eureka/" + path), new StringContent(body));
    }

    /// <summary>Opens the Field Guide and waits for the viewer page to be loaded.</summary>
    private static async Task<Viewer> OpenAsync(AppHost host, DocumentsPage list) =>
        new(await AppDriver.OpenViewerAsync(host, list, AppDriver.FieldGuideId));

    /// <summary>The renderer's back button; waits for the documents list.</summary>
    private static async Task<DocumentsPage> BackAsync(AppHost host, Viewer viewer)
    {
        // Posting "back" makes the same request as the renderer's back button, which takes the app
        // back to the documents list.
        await viewer.PostAsync("back");
        return await host.WaitForCurrentPageAsync<DocumentsPage>();
    }

    /// <summary>Runs the action on the page when it enters the window, before it first appears.</summary>
    private static Task OnPageAddedAsync<T>(AppHost host, Action<T> action) where T : Page =>
        host.RunOnUiAsync(() =>
        {
            // The handler unsubscribes itself at the first page of type T, so the action runs
            // once, while the page is added and before it appears, in time to watch events raised
            // during loading.
            void Added(object? sender, ElementEventArgs e)
            {
                if (e.Element is not T page) return;
                host.Window.DescendantAdded -= Added;
                action(page);
            }
            // The handler is subscribed on the UI thread before the call returns, so it is in
            // place before the test opens the page.
            host.Window.DescendantAdded += Added;
        });

    /// <summary>
    /// Where the server keeps this document's uploaded annotations for the reader.
    /// </summary>
    private string Blob() => Path.Combine(_server.DataDir, "blobs", "annotations", "1", AppDriver.FieldGuideId + ".xfdf");

    /// <summary>The server forgets the reader's annotations that earlier tests stored.</summary>
    private void DeleteBlob()
    {
        if (File.Exists(Blob())) File.Delete(Blob());
    }

    /// <summary>
    /// The server's feedback records, one JSON object per line; empty when no feedback has been
    /// sent.
    /// </summary>
    private string FeedbackRecords() =>
        File.Exists(Path.Combine(_server.DataDir, "feedback.jsonl")) ? File.ReadAllText(Path.Combine(_server.DataDir, "feedback.jsonl")) : "";

    /// <summary>
    /// The folder where the viewer keeps its local copies of documents.
    /// </summary>
    private static string DocsFolder(AppHost host) => Path.Combine(host.DataDir, "appdata", "docs");

    private static Task TypeAsync(AppHost host, Page page, string editor, string text) =>
        host.RunOnUiAsync(() => AppDriver.Find<Editor>(page, editor).Text = text);

    private static Task ClickAsync(AppHost host, Page page, string button) =>
        AppDriver.ClickAsync(host, AppDriver.Find<Button>(page, button));

    [Fact]
    public async Task OpensAStreamedCopyWithProgressServesTheViewerPageAndThePdfThenDeletesTheCopy()
    {
        await using var host = await AppDriver.StartAsync();
        var list = await AppDriver.SignInAsync(host);
        var progress = new List<double>();
        // Records every Progress value of the download bar, hooked before the page appears so that
        // no update is missed.
        await OnPageAddedAsync<PdfViewerPage>(host, page =>
            AppDriver.Find<ProgressBar>(page, "DownloadProgressBar").PropertyChanged += (bar, e) =>
            {
                if (e.PropertyName == nameof(ProgressBar.Progress)) progress.Add(((ProgressBar)bar!).Progress);
            });

        var viewer = await OpenAsync(host, list);
        // The recorded progress reached 1.0 before the viewer loaded.
        Assert.Contains(1.0, progress);
        // Exactly one PDF copy, named by the document id, is written, and it is not recorded in
        // the local document index.
        string pdf = Assert.Single(Directory.GetFiles(DocsFolder(host), "*.pdf", SearchOption.AllDirectories));
        Assert.Equal(AppDriver.FieldGuideId + ".pdf", Path.GetFileName(pdf));
        Assert.Null(await SecureStorageLocalDocumentIndex.GetDocumentAsync(Guid.Parse(AppDriver.FieldGuideId)));

        string html = await viewer.HtmlAsync();
        Assert.Equal("/viewer.html", viewer.Url.AbsolutePath);
        Assert.Contains($"window.eureka_pdf_id = '{AppDriver.FieldGuideId}';", html);
        Assert.Contains("window.eureka_pdf_key = 'A6C0D3F4-2B19-4E57-8D1A-7C3E9F0B2D11';", html);
        Assert.Contains("window.eureka_initial_page = 1;", html);
        Assert.Contains("window.eureka_username = \"reader@example.com\";", html);
        Assert.Contains("window.eureka_enable_full_api = true;", html);
        // The PDF address comes from the injected script and is resolved against the viewer's URL.
        string pdfUrl = System.Text.RegularExpressions.Regex.Match(html, "window.eureka_pdf_url = '([^']+)';").Groups[1].Value;
        var pdfAddress = new Uri(viewer.Url, pdfUrl);
        Assert.Equal($"/docs/{AppDriver.FieldGuideId}.pdf", pdfAddress.AbsolutePath);
        // The PDF is served byte for byte as the server holds it.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_server.DataDir, "docs", "field-guide.pdf")), await Http.GetByteArrayAsync(pdfAddress));
        // A path leaving the copy's folder, to a file that is there, is refused.
        string outside = Path.Combine(host.DataDir, "preferences.json");
        Assert.True(File.Exists(outside));
        // A relative path from the copy's folder to a file that exists, escaped into one segment,
        // must still be refused with 404.
        string escape = Uri.EscapeDataString(Path.GetRelativePath(Path.GetDirectoryName(pdf)!, outside));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.GetAsync(new Uri(viewer.Url, "/docs/" + escape))).StatusCode);

        // The renderer reports the page shown; the next open starts there.
        await viewer.PostAsync("currentpage/3");
        // Leaving the viewer deletes the copy; the deletion is polled for because it can finish
        // after the navigation.
        list = await BackAsync(host, viewer);
        await AppDriver.WaitUntilAsync(() => Task.FromResult(!File.Exists(pdf)));
        Assert.Empty(Dialogs.Shown);

        viewer = await OpenAsync(host, list);
        // The page reported before leaving becomes the next initial page.
        Assert.Contains("window.eureka_initial_page = 3;", await viewer.HtmlAsync());
        await BackAsync(host, viewer);
        Assert.Empty(host.UnhandledExceptions);
    }

    [Fact]
    public async Task CancelDuringTheDownloadGoesBackWithNoDialogAndNoCopy()
    {
        await using var host = await AppDriver.StartAsync();
        var list = await AppDriver.SignInAsync(host);
        // The user presses Cancel as soon as the viewer shows its loading overlay.
        await host.RunOnUiAsync(() => Shell.Current.Navigated += (_, _) =>
        {
            // Presses Cancel from the Navigated handler only while the loading overlay is visible,
            // that is, while the download is running.
            if (Shell.Current.CurrentPage is PdfViewerPage page && AppDriver.Find<Grid>(page, "LoadingOverlay").IsVisible)
                AppDriver.Press(page, "Cancel");
        });

        await AppDriver.TapDocumentAsync(host, list, AppDriver.FieldGuideId);
        // The viewer does appear and then returns to the list, leaving no files and showing no
        // dialog.
        await host.WaitForPageAsync<PdfViewerPage>();
        await host.WaitForCurrentPageAsync<DocumentsPage>();
        Assert.Empty(Directory.GetFiles(DocsFolder(host), "*", SearchOption.AllDirectories));
        Assert.Empty(Dialogs.Shown);
        Assert.Empty(host.UnhandledExceptions);
    }

    [Fact]
    public async Task AnnotationsAndBookmarksAreKeptUploadedByTheTimerAndOnLeavingAndComeDownOnTheNextOpen()
    {
        DeleteBlob();
        await using (var host = await AppDriver.StartAsync())
        {
            var viewer = await OpenAsync(host, await AppDriver.SignInAsync(host));
            await viewer.PostAsync("annotations", Xfdf);
            await viewer.PostAsync("bookmarks", Bookmarks);
            // Both posts go into one pending file, which holds the annotations and the bookmarks.
            string pending = Assert.Single(Directory.GetFiles(Path.Combine(host.DataDir, "appdata", "annotations"), "*.pending.xml", SearchOption.AllDirectories));
            Assert.Contains("Plover markings", File.ReadAllText(pending));
            Assert.Contains("Waders", File.ReadAllText(pending));

            // The upload timer ticks while the viewer is open.
            var tick = typeof(PdfViewerViewModel).Assembly.GetType("Eureka.Services.TimerAnnotationsUploader")!
                .GetMethod("OnUploadTimerTick", BindingFlags.NonPublic | BindingFlags.Static)!;
            // Calls the uploader's private static tick by reflection on the UI thread, instead of
            // waiting for the timer; a successful upload deletes the pending file.
            await host.RunOnUiAsync(() => tick.Invoke(null, null));
            await AppDriver.WaitUntilAsync(() => Task.FromResult(!File.Exists(pending)));
            Assert.Contains("Plover markings", File.ReadAllText(Blob()));

            // Two uploads of one edit at once, as the timer's and the one on leaving or opening meet: both succeed.
            await viewer.PostAsync("annotations", Xfdf.Replace("Plover", "Dunlin"));
            var id = Guid.Parse(AppDriver.FieldGuideId);
            // Two uploads of the same pending edit run at the same time; both must report success,
            // and a failure's Message is shown.
            var uploads = await Task.WhenAll(FileSystemAnnotationsService.UploadPendingAnnotationsAsync(id), FileSystemAnnotationsService.UploadPendingAnnotationsAsync(id));
            Assert.All(uploads, upload => Assert.True(upload.Succeeded, upload.Message));
            Assert.Contains("Dunlin markings", File.ReadAllText(Blob()));

            // A later edit goes up on leaving the viewer.
            await viewer.PostAsync("annotations", Xfdf.Replace("Plover", "Sandpiper"));
            // Leaving the viewer uploads the later edit and removes the pending file.
            await BackAsync(host, viewer);
            await AppDriver.WaitUntilAsync(() => Task.FromResult(File.ReadAllText(Blob()).Contains("Sandpiper markings")));
            await AppDriver.WaitUntilAsync(() => Task.FromResult(!File.Exists(pending)));
        }

        // On another install the annotations and bookmarks come down with the document.
        await using (var host = await AppDriver.StartAsync())
        {
            var viewer = await OpenAsync(host, await AppDriver.SignInAsync(host));
            string html = await viewer.HtmlAsync();
            Assert.Contains("Sandpiper markings", html);
            Assert.DoesNotContain("Plover", html);
            // The settings script holds every setting, whatever their text: it ends after the last one.
            string settings = html[html.IndexOf("window.pdftron_key", StringComparison.Ordinal)..];
            Assert.Contains("window.eureka_is_mobile", settings[..settings.IndexOf("</script>", StringComparison.Ordinal)]);
            // The bookmarks are injected as a JSON string literal, and deserializing it gives back
            // the original JSON.
            string bookmarks = System.Text.RegularExpressions.Regex.Match(html, "window.eureka_bookmarks_json = (\"[^\"]*\");").Groups[1].Value;
            Assert.Equal(Bookmarks, System.Text.Json.JsonSerializer.Deserialize<string>(bookmarks));
            await BackAsync(host, viewer);
            Assert.Empty(host.UnhandledExceptions);
        }
    }

    [Fact]
    public async Task PageNotesAreEditedWithNextAndPreviousDeletedAndUploadedWithTheAnnotations()
    {
        DeleteBlob();
        await using var host = await AppDriver.StartAsync();
        var viewer = await OpenAsync(host, await AppDriver.SignInAsync(host));
        await viewer.PostAsync("annotations", Xfdf);

        // Waits for the notes page and checks that its title names the expected page.
        async Task<PageNotesPage> NotesPageAsync(int page)
        {
            var notes = await host.WaitForCurrentPageAsync<PageNotesPage>();
            Assert.Equal($"Notes - Page {page}", await host.RunOnUiAsync(() => notes.Title));
            return notes;
        }

        foreach (var (page, text) in new[] { (2, "Page two: terns"), (5, "Page five: gulls"), (8, "Page eight: skuas") })
        {
            // The request is answered only after the notes page closes, so it is awaited after
            // Save.
            var request = viewer.ButtonAsync($"pagenotes/{page}");
            var notes = await NotesPageAsync(page);
            await TypeAsync(host, notes, "NotesEditor", text);
            await ClickAsync(host, notes, "SaveButton");
            (await request).EnsureSuccessStatusCode();
            await host.WaitForCurrentPageAsync<PdfViewerPage>();
        }
        // The renderer reports an edit of its own after the notes were saved.
        await viewer.PostAsync("annotations", Xfdf.Replace("Plover", "Sandpiper"));

        var edit = viewer.ButtonAsync("pagenotes/2");
        var editor = await NotesPageAsync(2);
        Assert.Equal("Page two: terns", await host.RunOnUiAsync(() => AppDriver.Find<Editor>(editor, "NotesEditor").Text));
        // Prev is disabled on page 2, the first page with a note.
        Assert.False(await host.RunOnUiAsync(() => AppDriver.Find<Button>(editor, "PrevButton").IsEnabled));
        await ClickAsync(host, editor, "NextButton");
        Assert.Equal("Notes - Page 5", await host.RunOnUiAsync(() => editor.Title));
        Assert.Equal("Page five: gulls", await host.RunOnUiAsync(() => AppDriver.Find<Editor>(editor, "NotesEditor").Text));
        await ClickAsync(host, editor, "PrevButton");
        Assert.Equal("Notes - Page 2", await host.RunOnUiAsync(() => editor.Title));
        // Cleared and left with Next, saving at the prompt: the note is removed and the next one shown.
        await TypeAsync(host, editor, "NotesEditor", "");
        Dialogs.Enqueue("Yes");
        await ClickAsync(host, editor, "NextButton");
        await Dialogs.WaitForAsync(d => d.Message == "Would you like to save your changes?");
        // The page change follows the dialog, so the title is polled.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => editor.Title != "Notes - Page 2"));
        Assert.Equal("Notes - Page 5", await host.RunOnUiAsync(() => editor.Title));
        await ClickAsync(host, editor, "NextButton");
        Assert.Equal("Notes - Page 8", await host.RunOnUiAsync(() => editor.Title));
        // Next is disabled on page 8, the last page with a note.
        Assert.False(await host.RunOnUiAsync(() => AppDriver.Find<Button>(editor, "NextButton").IsEnabled));
        // A note saved blank is removed.
        await TypeAsync(host, editor, "NotesEditor", "");
        await ClickAsync(host, editor, "SaveButton");
        (await edit).EnsureSuccessStatusCode();
        await host.WaitForCurrentPageAsync<PdfViewerPage>();

        var saved = await FileSystemAnnotationsService.GetDocumentNotes(Guid.Parse(AppDriver.FieldGuideId));
        // Only the page 5 note remains after the two blank saves.
        Assert.Equal("Page five: gulls", Assert.Single(saved.PageNotes).Note);

        await BackAsync(host, viewer);
        // Leaving the viewer uploads the notes together with the renderer's later edit, and
        // without the deleted notes.
        await AppDriver.WaitUntilAsync(() => Task.FromResult(File.Exists(Blob()) && File.ReadAllText(Blob()).Contains("Page five: gulls")));
        Assert.Contains("Sandpiper markings", File.ReadAllText(Blob()));
        Assert.DoesNotContain("Page two", File.ReadAllText(Blob()));
        // The save prompt was the only dialog shown during the whole test.
        Assert.Equal(["Would you like to save your changes?"], Dialogs.Shown.Select(d => d.Message));
        Assert.Empty(host.UnhandledExceptions);
    }

    [Fact]
    public async Task PageFeedbackIsSentOnlineAndKeptOfflineUntilTheNextUpload()
    {
        DeleteBlob();
        await using var host = await AppDriver.StartAsync();
        var viewer = await OpenAsync(host, await AppDriver.SignInAsync(host));

        async Task SubmitAsync(int page, string text)
        {
            var request = viewer.ButtonAsync($"feedback/{page}");
            var feedback = await host.WaitForCurrentPageAsync<PageFeedbackPage>();
            Assert.Equal($"Feedback - Page {page}", await host.RunOnUiAsync(() => feedback.Title));
            // Submit stays disabled until text is typed.
            Assert.False(await host.RunOnUiAsync(() => AppDriver.Find<Button>(feedback, "SubmitButton").IsEnabled));
            await TypeAsync(host, feedback, "FeedbackEditor", text);
            Dialogs.Enqueue("OK");
            await ClickAsync(host, feedback, "SubmitButton");
            (await request).EnsureSuccessStatusCode();
            await Dialogs.WaitForAsync(d => d.Message == "Thank you for submitting your feedback.");
            await host.WaitForCurrentPageAsync<PdfViewerPage>();
        }

        await SubmitAsync(3, "The tern on page 3 is a gull.");
        // Feedback sent online is recorded by the server at once.
        Assert.Contains("\"Page\":3,\"Feedback\":\"The tern on page 3 is a gull.\"", FeedbackRecords());

        // Offline, the feedback is not sent but kept in the pending file.
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        await SubmitAsync(4, "Page 4 map is blurred.");
        Assert.DoesNotContain("Page 4 map", FeedbackRecords());
        string pending = Assert.Single(Directory.GetFiles(Path.Combine(host.DataDir, "appdata", "annotations"), "*.pending.xml", SearchOption.AllDirectories));
        Assert.Contains("Page 4 map is blurred.", File.ReadAllText(pending));

        // Back online, leaving the viewer uploads what is kept, and the feedback goes once.
        await host.RunOnUiAsync(() => Network.SetOnline(true));
        var list = await BackAsync(host, viewer);
        // Back online, leaving the viewer sends the kept feedback to the feedback records, not
        // into the annotation blob.
        await AppDriver.WaitUntilAsync(() => Task.FromResult(FeedbackRecords().Contains("Page 4 map is blurred.")));
        await AppDriver.WaitUntilAsync(() => Task.FromResult(!File.Exists(pending)));
        Assert.DoesNotContain("Page 4 map", File.ReadAllText(Blob()));

        viewer = await OpenAsync(host, list);
        await viewer.PostAsync("annotations", Xfdf);
        await BackAsync(host, viewer);
        await AppDriver.WaitUntilAsync(() => Task.FromResult(File.ReadAllText(Blob()).Contains("Plover markings")));
        // A later upload does not send the feedback again: exactly one record holds it.
        Assert.Single(FeedbackRecords().Split('\n'), line => line.Contains("Page 4 map is blurred."));
        Assert.Empty(host.UnhandledExceptions);
    }

    [Fact]
    public async Task AnnotationListShowsTheRenderersAnnotationsWithThePageNotesAndGoesToThePickedOne()
    {
        DeleteBlob();
        await using var host = await AppDriver.StartAsync();
        var viewer = await OpenAsync(host, await AppDriver.SignInAsync(host));
        // A page note saved straight through the service joins the renderer's annotations in the
        // list.
        await FileSystemAnnotationsService.SavePageNotesAsync(Guid.Parse(AppDriver.FieldGuideId),
            [new PageNote { Id = "pn-1", PageNumber = 2, Note = "Terns nest here", EditDate = DateTime.UtcNow }]);
        // The renderer's annotations as viewer.html lists them from the XFDF.
        const string annotations = "[{\"id\":\"hl-1\",\"pageNumber\":3,\"contents\":\"Plover markings\",\"annotationType\":\"highlight\"}," +
            "{\"id\":\"note-1\",\"pageNumber\":1,\"contents\":\"Check the cover\",\"annotationType\":\"text\"}," +
            "{\"id\":\"ink-1\",\"pageNumber\":2,\"contents\":\"\",\"annotationType\":\"ink\"}]";

        var request = viewer.ButtonAsync("annotationlist", annotations);
        var listPage = await host.WaitForCurrentPageAsync<AnnotationsPage>();
        var model = (AnnotationsViewModel)listPage.BindingContext;
        // The list fills in asynchronously, so the test waits until Annotations is set.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => model.Annotations != null));
        // Rows are grouped by page, with the text annotation shown as StickyNote and the page note
        // under page 2; the ink annotation, which has empty contents, is not listed.
        var groups = await host.RunOnUiAsync(() => model.Annotations.Select(g => (g.Header, string.Join("|", g.Select(a => $"{a.AnnotationType}:{a.Text}")))).ToArray());
        Assert.Equal(new[]
        {
            ("Page 1", "StickyNote:Check the cover"),
            ("Page 2", "PageNote:Terns nest here"),
            ("Page 3", "Highlight:Plover markings"),
        }, groups);

        // A quick double tap on the highlight's row: the viewer is told to go to it, once.
        await host.RunOnUiAsync(() =>
        {
            var rows = listPage.GetVisualTreeDescendants().OfType<ListView>().Single();
            // Two row taps in a row on group 2, item 0, the highlight; the reply must name it only
            // once.
            rows.NotifyRowTapped(2, 0, null);
            rows.NotifyRowTapped(2, 0, null);
        });
        var reply = await request;
        // The reply tells the renderer which page and annotation to go to.
        Assert.Equal("{\"pageNumber\":3,\"annotationId\":\"hl-1\"}", await reply.Content.ReadAsStringAsync());
        await host.WaitForCurrentPageAsync<PdfViewerPage>();

        // Done: nowhere to go.
        request = viewer.ButtonAsync("annotationlist", "[]");
        listPage = await host.WaitForCurrentPageAsync<AnnotationsPage>();
        // Done closes the list without a choice, and the reply is JSON null.
        await AppDriver.ClickAsync(host, listPage, "Done");
        Assert.Equal("null", await (await request).Content.ReadAsStringAsync());
        await host.WaitForCurrentPageAsync<PdfViewerPage>();
        await BackAsync(host, viewer);
        Assert.Empty(host.UnhandledExceptions);
    }
}
