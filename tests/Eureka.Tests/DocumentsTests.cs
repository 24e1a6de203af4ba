/*
 * Drives the app through AppDriver against the shared ContentServer fixture to check the documents
 * list: its sorted rows and server errors, the empty-list messages online and offline, the update
 * page for a newer server version, downloading and deleting local copies, keeping them across
 * restarts, removing them when expired, and a document withdrawn mid-session. Several tests delete
 * server files or edit the server's data, then restore it in finally blocks. They must do this
 * because every test in the collection shares one server and the tests run one after another.
 * Tests that need a restart reuse one temp data directory across two AppHost instances.
 */
using System.Text.Json.Nodes;
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

[Collection(AppCollection.Name)]
public class DocumentsTests
{
    /// <summary>
    /// The collection fixture, shared by every test class in the collection; its DataDir holds the
    /// JSON files these tests delete or edit.
    /// </summary>
    private readonly ContentServer _server;

    public DocumentsTests(ContentServer server) => _server = server;

    private static DocumentsViewModel ViewModel(DocumentsPage page) => (DocumentsViewModel)page.BindingContext;

    /// <summary>
    /// Polls on the UI thread until the row is no longer busy, so the asserts that follow see the
    /// row after its toggle has finished.
    /// </summary>
    private static Task WaitIdleAsync(AppHost host, DocumentViewModel row) =>
        AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => !row.IsBusy));

    /// <summary>
    /// Builds the expected path of a downloaded PDF: data dir, appdata, docs, a folder named by the
    /// signed-in user's token value, then contentId plus .pdf. The null-forgiving operators mean it
    /// must only be called after sign-in, when a token exists.
    /// </summary>
    private static async Task<string> DocumentFileAsync(AppHost host, string contentId) =>
        Path.Combine(host.DataDir, "appdata", "docs", (await HttpAuthService.GetUserTokenAsync())!.Value.ToString(), contentId + ".pdf");

    [Fact]
    public async Task ListShowsTheUsersDocumentsSortedWithTheirLinesOrTheServersError()
    {
        // A named temp directory lets the second AppHost start with the session the first one
        // stored.
        string dataDir = Directory.CreateTempSubdirectory("eureka-list-").FullName;
        // Documents opened or downloaded by earlier tests have been accessed.
        File.Delete(Path.Combine(_server.DataDir, "last-accessed.json"));
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var page = await AppDriver.SignInAsync(host);
            var rows = await AppDriver.DocumentRowsAsync(host, page, 2);
            Assert.Equal(new[] { "Field Guide to Coastal Birds", "Study Notes in Statistics" }, rows.Select(r => r.Title));
            Assert.Equal("Expiration: 12/31/2099", rows[0].Expiration);
            // An empty last-accessed text holds only because last-accessed.json was deleted above.
            Assert.Equal("", rows[0].LastAccessed);
            Assert.All(rows, r => Assert.False(r.IsDownloaded));
            // A successful load with documents leaves no message.
            Assert.Null(await host.RunOnUiAsync(() => ViewModel(page).LoadResultMessage));
        }

        // The server no longer knows the session: its refusal is the list's message.
        File.Delete(Path.Combine(_server.DataDir, "sessions.json"));
        // Same data dir, so the app reuses its stored session and skips sign-in, but the server
        // now refuses that session.
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var page = await host.WaitForCurrentPageAsync<DocumentsPage>();
            // Zero rows are expected: the refused load lists nothing and shows the server's text
            // instead.
            await AppDriver.DocumentRowsAsync(host, page, 0);
            Assert.Equal("Your session is not valid. Please sign in again.", await host.RunOnUiAsync(() => ViewModel(page).LoadResultMessage));
        }
    }

    [Fact]
    public async Task EmptyListSaysSoOnlineAndOffline()
    {
        await using var host = await AppDriver.StartAsync();
        // The last argument selects the vendor; the empty account holds no documents.
        await AppDriver.SubmitSignInAsync(host, "empty@example.com", "empty-pass", 2);
        var page = await host.WaitForCurrentPageAsync<DocumentsPage>();
        // Polled because the list loads asynchronously after navigation.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => ViewModel(page).LoadResultMessage == "You do not have any documents available"));

        await host.RunOnUiAsync(() => Network.SetOnline(false));
        // Going offline reloads the list from local copies; with none downloaded, the offline
        // message differs from the online one.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() =>
            ViewModel(page).IsOffline && ViewModel(page).LoadResultMessage == "You do not have any documents on your local device to view in Offline mode."));
        // Network state is process-global, so it is set back online for the tests that follow.
        await host.RunOnUiAsync(() => Network.SetOnline(true));
    }

    [Fact]
    public async Task NewerServerVersionOpensTheUpdatePage()
    {
        _server.EditData(d => d["AppVersions"]!["Windows"] = "9.9.9.9");
        try
        {
            await using var host = await AppDriver.StartAsync();
            await AppDriver.SubmitSignInAsync(host, AppDriver.ReaderEmail, AppDriver.ReaderPassword, 0);
            var update = await host.WaitForCurrentPageAsync<UpdatePage>();
            // Clears earlier browser launches so WaitForAsync returns the URL this press opens.
            BrowserLog.Clear();
            var button = update.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "UPDATE");
            // Pressing through IButtonController raises the button's Clicked as a real press
            // would.
            await host.RunOnUiAsync(() => ((IButtonController)button).SendPressed());
            Assert.Equal("https://downloads.example/eureka/Eureka.UWP.Packaging_1.3.8.0_x86.msixbundle", await BrowserLog.WaitForAsync());
            // After opening the download link, the app still goes on to the documents list.
            await host.WaitForCurrentPageAsync<DocumentsPage>();
        }
        finally
        {
            // Puts back the version the other tests expect, even if an assert failed.
            _server.EditData(d => d["AppVersions"]!["Windows"] = "1.2.1.0");
        }
    }

    [Fact]
    public async Task DownloadForOfflineThenDeleteAfterConfirmation()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await AppDriver.SignInAsync(host);
        // Row 0 is the Field Guide, given the title order the list test checks.
        var row = (await AppDriver.DocumentRowsAsync(host, page, 2))[0];
        // Computed after sign-in because the path contains the user's token.
        string file = await DocumentFileAsync(host, AppDriver.FieldGuideId);

        await AppDriver.ToggleDownloadAsync(host, page, row, true);
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => row.IsDownloaded));
        Assert.Equal(file, row.LocalDocumentPath);
        // Reading the file as text is enough to check the PDF header.
        Assert.StartsWith("%PDF", await File.ReadAllTextAsync(file));
        // The local index in secure-storage.json records the downloaded document's id.
        Assert.Contains(AppDriver.FieldGuideId, await File.ReadAllTextAsync(Path.Combine(host.DataDir, "secure-storage.json")));

        // The answer is queued before the toggle so the confirmation dialog it raises resolves
        // with No.
        Dialogs.Enqueue("No");
        await AppDriver.ToggleDownloadAsync(host, page, row, false);
        await Dialogs.WaitForAsync(d => d.Title == "Delete Local File");
        // Declining leaves the file on disk and the download request still on.
        await WaitIdleAsync(host, row);
        Assert.True(File.Exists(file));
        Assert.True(row.IsDownloadRequested);

        Dialogs.Enqueue("Yes");
        await AppDriver.ToggleDownloadAsync(host, page, row, false);
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => !row.IsDownloaded));
        Assert.False(File.Exists(file));
        // Confirming removes both the file and the document's entry in the local index.
        Assert.Null(await SecureStorageLocalDocumentIndex.GetDocumentAsync(Guid.Parse(AppDriver.FieldGuideId)));
    }

    [Fact]
    public async Task DownloadedDocumentIsKeptAcrossARestartAndListedOffline()
    {
        string dataDir = Directory.CreateTempSubdirectory("eureka-keep-").FullName;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var page = await AppDriver.SignInAsync(host);
            var row = (await AppDriver.DocumentRowsAsync(host, page, 2))[0];
            await AppDriver.ToggleDownloadAsync(host, page, row, true);
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => row.IsDownloaded));
        }

        // Started offline, the app builds the list from the local index alone: one row instead of
        // two.
        await using (var host = await AppDriver.StartAsync(dataDir, offline: true))
        {
            var page = await host.WaitForCurrentPageAsync<DocumentsPage>();
            var row = Assert.Single(await AppDriver.DocumentRowsAsync(host, page, 1));
            Assert.Equal("Field Guide to Coastal Birds", row.Title);
            Assert.True(row.IsDownloaded);
            Assert.True(ViewModel(page).IsOffline);
        }
    }

    [Fact]
    public async Task ExpiredLocalCopyIsRemoved()
    {
        string dataDir = Directory.CreateTempSubdirectory("eureka-expired-").FullName;
        string file;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var page = await AppDriver.SignInAsync(host);
            var row = (await AppDriver.DocumentRowsAsync(host, page, 2))[0];
            await AppDriver.ToggleDownloadAsync(host, page, row, true);
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => row.IsDownloaded));
            // Kept so that, after the restart, the test can check the file itself was deleted.
            file = row.LocalDocumentPath;
        }

        // The licence of the local copy ran out while the app was closed.
        string storage = Path.Combine(dataDir, "secure-storage.json");
        // Moves the stored expiry into the past by plain text replacement, which works only
        // because the index stores the date as that year-month-day text.
        await File.WriteAllTextAsync(storage, (await File.ReadAllTextAsync(storage)).Replace("2099-12-31", "2001-12-31"));

        await using (var host = await AppDriver.StartAsync(dataDir, offline: true))
        {
            var page = await host.WaitForCurrentPageAsync<DocumentsPage>();
            // Zero rows offline: the expired copy is deleted on load, not merely hidden.
            await AppDriver.DocumentRowsAsync(host, page, 0);
            Assert.False(File.Exists(file));
            Assert.Null(await SecureStorageLocalDocumentIndex.GetDocumentAsync(Guid.Parse(AppDriver.FieldGuideId)));
        }
    }

    [Fact]
    public async Task DocumentGoneFromTheServerFailsTheDownloadAndRefreshesTheList()
    {
        // Captured so the finally block can give the holding back even if an assert fails.
        JsonNode? holding = null;
        try
        {
            await using var host = await AppDriver.StartAsync();
            var page = await AppDriver.SignInAsync(host);
            var row = (await AppDriver.DocumentRowsAsync(host, page, 2))[0];

            // Removes the user's first holding, the Field Guide, on the server after the row was
            // loaded, so the app still shows it.
            _server.EditData(d =>
            {
                var holdings = d["Users"]![0]!["Documents"]!.AsArray();
                holding = holdings[0];
                holdings.RemoveAt(0);
            });
            Dialogs.Enqueue("OK");
            await AppDriver.ToggleDownloadAsync(host, page, row, true);
            await Dialogs.WaitForAsync(d => d.Title == "Download Failed");
            await WaitIdleAsync(host, row);
            // A failed download turns the request flag off again.
            Assert.False(row.IsDownloadRequested);
            // The failure triggers a reload, and the refreshed list has only the remaining
            // document.
            Assert.Equal("Study Notes in Statistics", Assert.Single(await AppDriver.DocumentRowsAsync(host, page, 1)).Title);
        }
        finally
        {
            // Null if the test stopped before the edit ran; the deep copy is a new node without a
            // parent, inserted at index 0 to restore the server's order.
            if (holding != null)
                _server.EditData(d => d["Users"]![0]!["Documents"]!.AsArray().Insert(0, holding.DeepClone()));
        }
    }
}
