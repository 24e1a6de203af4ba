/*
 * Drives the app through its Videos tab from end to end: the seminar-grouped list, search and
 * filters, downloading a chosen variant with its size estimates, download limits and failures,
 * deletion, and playback through the app's local web server. Each test starts an app host, signs
 * in and reaches the list through OpenVideosAsync. Helpers build the list's own header and row
 * templates, bind them to the live view models and fire their gestures or buttons, so the XAML
 * bindings are tested without a platform renderer. UI state is read inside host.RunOnUiAsync.
 * Tests that edit the shared ContentServer's data or move its media files aside put them back in
 * finally blocks.
 */
using System.Net;
using System.Text.Json.Nodes;
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

/// <summary>
/// Jobs 10-12: the Videos tab, downloading a video, playing it. The media comes from the server
/// stand-in's video storage (EUREKA_VIDEO_STORAGE_URL, set by ContentServer).
/// </summary>
[Collection(AppCollection.Name)]
public class VideosTests
{
    /// <summary>
    /// Video database ids that the server's data gives the signed-in reader; rows, index entries
    /// and download folders are looked up by them.
    /// </summary>
    private const long Binoculars = 5001, Shorebirds = 5002, Means = 5003;

    /// <summary>
    /// Shared fixture of the collection; its DataDir holds the media files that tests compare
    /// against or move aside for a while.
    /// </summary>
    private readonly ContentServer _server;

    public VideosTests(ContentServer server) => _server = server;

    /// <summary>
    /// The page's view model is its BindingContext; the cast throws if the page is bound to
    /// anything else.
    /// </summary>
    private static VideosViewModel Vm(VideosPage page) => (VideosViewModel)page.BindingContext;

    /// <summary>Signs in (unless already) and opens the Videos tab once its list has loaded.</summary>
    private static async Task<VideosPage> OpenVideosAsync(AppHost host, bool signIn = true)
    {
        // Callers pass false when the host already starts signed in from an earlier run on the
        // same data directory, or when the test signed in with another account.
        if (signIn) await AppDriver.SignInAsync(host);
        // A "//" route is absolute, so the Videos tab is reached from whatever page the app is on.
        await host.RunOnUiAsync(() => Shell.Current.GoToAsync("//Videos"));
        var page = await host.WaitForCurrentPageAsync<VideosPage>();
        // The load counts as done when the view model is not busy and it either shows groups or
        // sets a message saying why there are none; waiting on IsBusy alone could succeed before
        // the load has begun.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => !Vm(page).IsBusy && (Vm(page).FilteredVideoGroups.Count > 0 || Vm(page).LoadResultMessage != "")));
        return page;
    }

    /// <summary>The visible groups as "title: video, video" (a collapsed group lists none).</summary>
    private static Task<string[]> GroupsAsync(AppHost host, VideosPage page) => host.RunOnUiAsync(() =>
        Vm(page).FilteredVideoGroups.Select(g => g.SeminarTitle + ": " + string.Join(", ", g.Select(v => v.Title))).ToArray());

    /// <summary>Taps a view's own tap gesture (its Tapped event and command), as a platform does.</summary>
    private static Task TapAsync(AppHost host, View view) => host.RunOnUiAsync(() =>
    {
        // Single throws unless the view has exactly one tap gesture.
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is found by reflection, public or not, and called with the view as sender and
        // a null parameter, which raises both the Tapped event and the gesture's command.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!
            .Invoke(tap, new object?[] { view, null });
    });

    /// <summary>Taps the header of a seminar group, built by the list's own header template.</summary>
    private static async Task TapGroupAsync(AppHost host, VideosPage page, string seminar)
    {
        var header = await host.RunOnUiAsync(() =>
        {
            // CreateContent builds a new header from the GroupHeaderTemplate, not the one on
            // screen; binding it to the live group makes its tap act on the real view model.
            var view = (View)AppDriver.Find<CollectionView>(page, "VideosCollection").GroupHeaderTemplate.CreateContent();
            // Throws if the seminar is not among the visible groups, for example after a search
            // has filtered it out.
            view.BindingContext = Vm(page).FilteredVideoGroups.Single(g => g.SeminarTitle == seminar);
            return view;
        });
        await TapAsync(host, header);
    }

    /// <summary>Presses a button (by its tooltip) on a video's row, built by the list's own row template.</summary>
    private static async Task PressRowAsync(AppHost host, VideosPage page, long videoDbId, string tooltip)
    {
        var button = await host.RunOnUiAsync(() =>
        {
            var row = (View)AppDriver.Find<CollectionView>(page, "VideosCollection").ItemTemplate.CreateContent();
            // Enumerating a group yields only its visible items, so a video in a collapsed group
            // is not found here; OpenDownloadAsync expands the group before calling this.
            row.BindingContext = Vm(page).FilteredVideoGroups.SelectMany(g => g).Single(v => v.DrmVideo.VideoDbId == videoDbId);
            // The button is picked by its tooltip text; Single throws if the row has no such
            // button, or more than one.
            return row.GetVisualTreeDescendants().OfType<Button>().Single(b => (string)ToolTipProperties.GetText(b) == tooltip);
        });
        // Fails with the tooltip named when the row's bindings hide or disable the button, instead
        // of clicking a button that a user could not press.
        Assert.True(await host.RunOnUiAsync(() => button.IsVisible && button.IsEnabled), tooltip + " is not on offer");
        await AppDriver.ClickAsync(host, button);
    }

    /// <summary>
    /// Searches AllItems, so a video inside a collapsed group is still found; returns null when no
    /// visible group holds the video.
    /// </summary>
    private static Task<VideoItemViewModel?> RowAsync(AppHost host, VideosPage page, long videoDbId) => host.RunOnUiAsync(() =>
        Vm(page).FilteredVideoGroups.SelectMany(g => g.AllItems).SingleOrDefault(v => v.DrmVideo.VideoDbId == videoDbId));

    /// <summary>Opens the download page from the video's row and picks the quality once the sizes are in.</summary>
    private static async Task<VideoDownloadPage> OpenDownloadAsync(AppHost host, VideosPage page, long videoDbId, string quality)
    {
        // Taps the header only when the group is collapsed, because each tap toggles it and a tap
        // on an open group would close it.
        if (await RowAsync(host, page, videoDbId) is { } row && await host.RunOnUiAsync(() => !Vm(page).FilteredVideoGroups.Single(g => g.SeminarTitle == row.SeminarTitle).IsExpanded))
            await TapGroupAsync(host, page, row.SeminarTitle);
        await PressRowAsync(host, page, videoDbId, "Download");
        var download = await host.WaitForCurrentPageAsync<VideoDownloadPage>();
        var vm = (VideoDownloadViewModel)download.BindingContext;
        // The sizes arrive asynchronously, and the 1080p size reads "..." until then; the quality
        // is chosen only after that.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => vm.Size1080Display != "..."));
        var label = download.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == quality);
        // The quality's label sits two levels below the view that owns the tap gesture, so the tap
        // goes to the label's grandparent.
        await TapAsync(host, (View)label.Parent.Parent);
        // Checks that the tap reached the view model: SelectedVariant now holds the quality text,
        // for example "360p".
        Assert.Equal(quality, vm.SelectedVariant);
        return download;
    }

    /// <summary>
    /// Returns as soon as Download is clicked, without waiting, so callers can check progress, wait
    /// for an error or cancel.
    /// </summary>
    private static async Task<VideoDownloadViewModel> StartDownloadAsync(AppHost host, VideosPage page, long videoDbId, string quality)
    {
        var download = await OpenDownloadAsync(host, page, videoDbId, quality);
        await AppDriver.ClickAsync(host, download, "Download");
        return (VideoDownloadViewModel)download.BindingContext;
    }

    private static async Task DownloadAsync(AppHost host, VideosPage page, long videoDbId, string quality)
    {
        var vm = await StartDownloadAsync(host, page, videoDbId, quality);
        // A finished download returns the app to the Videos page; 30 seconds leaves time for every
        // segment to be fetched.
        await host.WaitForCurrentPageAsync<VideosPage>(TimeSpan.FromSeconds(30));
        Assert.Null(vm.ErrorMessage);
        // The row's IsDownloaded is polled because it can be set after the navigation.
        await AppDriver.WaitUntilAsync(async () => (await RowAsync(host, page, videoDbId))?.IsDownloaded == true);
    }

    /// <summary>
    /// Downloads are kept under appdata/videos, first by the user's token and then by asset id; the
    /// token's Value is read without a check, so a user must be signed in.
    /// </summary>
    private static async Task<string> AssetFolderAsync(AppHost host, string asset) =>
        Path.Combine(host.DataDir, "appdata", "videos", (await HttpAuthService.GetUserTokenAsync())!.Value.ToString(), asset);

    [Fact]
    public async Task ListGroupsBySeminarAndRemembersExpandedGroupsAcrossAStart()
    {
        // Both hosts below use this one directory, so the second start sees the state saved by the
        // first.
        string dataDir = Directory.CreateTempSubdirectory("eureka-videos-").FullName;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            var page = await OpenVideosAsync(host);
            // Groups start collapsed, so no titles are listed, while the count still reads "2
            // videos".
            Assert.Equal(new[] { "Birding Basics: ", "Statistics Review: " }, await GroupsAsync(host, page));
            Assert.Equal("Downloaded: 0 / 20", await host.RunOnUiAsync(() => Vm(page).DownloadLimitDisplay));
            Assert.Equal("2 videos", await host.RunOnUiAsync(() => Vm(page).FilteredVideoGroups[0].VideoCountDisplay));

            // The tap expands Birding Basics, and its two titles appear in their listed order.
            await TapGroupAsync(host, page, "Birding Basics");
            Assert.Equal(new[] { "Birding Basics: Binoculars and Field Marks, Shorebirds at Low Tide", "Statistics Review: " }, await GroupsAsync(host, page));
        }

        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            // The second start resumes signed in and opens on Documents, so the Videos tab is
            // opened without signing in again.
            await host.WaitForCurrentPageAsync<DocumentsPage>();
            var page = await OpenVideosAsync(host, signIn: false);
            // The expanded group survived the restart; tapping it once more collapses it again.
            Assert.Equal(new[] { "Birding Basics: Binoculars and Field Marks, Shorebirds at Low Tide", "Statistics Review: " }, await GroupsAsync(host, page));
            await TapGroupAsync(host, page, "Birding Basics");
            Assert.Equal(new[] { "Birding Basics: ", "Statistics Review: " }, await GroupsAsync(host, page));
        }
    }

    [Fact]
    public async Task EmptyListSaysSoOnlineAndOffline()
    {
        await using var host = await AppDriver.StartAsync();
        // Signs in with an account that has no videos, instead of the default reader.
        await AppDriver.SubmitSignInAsync(host, "empty@example.com", "empty-pass", 2);
        await host.WaitForCurrentPageAsync<DocumentsPage>();
        var page = await OpenVideosAsync(host, signIn: false);
        Assert.Equal("No videos are available for your account.", await host.RunOnUiAsync(() => Vm(page).LoadResultMessage));
        // Offline, the list is rebuilt from local downloads only, and with none the message
        // changes; the test goes back online before it ends so later tests start online.
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() =>
            Vm(page).LoadResultMessage == "You do not have any videos on your local device to view in Offline mode."));
        await host.RunOnUiAsync(() => Network.SetOnline(true));
    }

    [Fact]
    public async Task SearchMatchesSeminarsOrTitlesAndTheDownloadedFilterSaysWhenNothingIsLeft()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await OpenVideosAsync(host);
        // Sets the search text and polls until the groups match, because the filter is applied
        // after the text changes.
        async Task SearchAsync(string text, params string[] expected)
        {
            await host.RunOnUiAsync(() => AppDriver.Find<SearchBar>(page, "VideosSearchBar").Text = text);
            await AppDriver.WaitUntilAsync(async () => (await GroupsAsync(host, page)).SequenceEqual(expected));
        }

        // A seminar's name matches all its videos; else only matching titles; groups open while searching.
        await SearchAsync("statistics", "Statistics Review: Means and Medians");
        // Matching ignores case: "TIDE" finds "Shorebirds at Low Tide", and only that title is
        // listed.
        await SearchAsync("TIDE", "Birding Basics: Shorebirds at Low Tide");
        // No match leaves no groups, and the message below explains why.
        await SearchAsync("nothing like it");
        Assert.Equal("No videos match your search.", await host.RunOnUiAsync(() => Vm(page).LoadResultMessage));
        // An empty search brings back every group, collapsed as before the search.
        await SearchAsync("", "Birding Basics: ", "Statistics Review: ");

        // The Downloaded filter's label sits inside the view that takes the tap; with nothing
        // downloaded yet, the filter empties the list and sets its message.
        await TapAsync(host, (View)page.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == "Downloaded").Parent);
        Assert.Empty(await GroupsAsync(host, page));
        Assert.Equal("No downloaded videos found.", await host.RunOnUiAsync(() => Vm(page).LoadResultMessage));
        // All Videos brings back both groups.
        await TapAsync(host, (View)page.GetVisualTreeDescendants().OfType<Label>().Single(l => l.Text == "All Videos").Parent);
        Assert.Equal(2, (await GroupsAsync(host, page)).Length);
    }

    [Fact]
    public async Task DownloadWithQualityAndSizesIsListedOfflineThenDeletedAfterConfirmation()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await OpenVideosAsync(host);
        // The sizes were already filled in by OpenDownloadAsync when this returns.
        var vm = await StartDownloadAsync(host, page, Shorebirds, "360p");
        // Sizes from the storage's own segments (HEAD), plus the estimator's allowance.
        Assert.Equal(("1 MB", "1 MB", "2 MB"), (vm.Size360Display, vm.Size720Display, vm.Size1080Display));
        await host.WaitForCurrentPageAsync<VideosPage>(TimeSpan.FromSeconds(30));
        Assert.Null(vm.ErrorMessage);
        // Progress ends at 1.0 once every file is written.
        Assert.Equal(1.0, vm.DownloadProgress);

        var row = (await RowAsync(host, page, Shorebirds))!;
        Assert.True(row.IsDownloaded);
        Assert.Equal("360P · Low Quality · 0 MB", row.DownloadedSizeDisplay);
        // The count shows the one download out of the limit of 20.
        Assert.Equal("Downloaded: 1 / 20", await host.RunOnUiAsync(() => Vm(page).DownloadLimitDisplay));
        string folder = await AssetFolderAsync(host, "birding-basics-02");
        // The asset folder holds the master playlist and one subtitle file for each language;
        // ordinal ordering keeps the comparison independent of the order in which the file system
        // lists files.
        Assert.Equal(new[] { "birding-basics-02.m3u8", "birding-basics-02_en-US.vtt", "birding-basics-02_es-ES.vtt" },
            Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Only the chosen variant's folder is written, with its five segments.
        Assert.Equal(5, Directory.GetFiles(Path.Combine(folder, "360p"), "*.ts").Length);
        // The stored variant playlist points its key at the app-relative /videokey path, which the
        // player's local server answers.
        Assert.Contains("URI=\"/videokey/birding-basics-02\"", File.ReadAllText(Path.Combine(folder, "360p", "birding-basics-02.m3u8")));
        // The local index records which subtitle languages were downloaded.
        Assert.Equal(new[] { "en-US", "es-ES" }, (await SecureStorageLocalVideoIndex.GetVideoAsync(Shorebirds)).SubtitleLanguages);

        // Offline the list holds the downloads only.
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        // Waits until the offline reload has finished and shows only the group holding the
        // download.
        await AppDriver.WaitUntilAsync(async () => (await GroupsAsync(host, page)).Length == 1 && !Vm(page).IsBusy);
        Assert.True(Vm(page).IsOffline);
        Assert.Equal("Birding Basics", (await host.RunOnUiAsync(() => Vm(page).FilteredVideoGroups.Single())).SeminarTitle);
        Assert.Equal(Shorebirds, (await host.RunOnUiAsync(() => Vm(page).FilteredVideoGroups.Single().AllItems.Single())).DrmVideo.VideoDbId);
        await host.RunOnUiAsync(() => Network.SetOnline(true));
        // Back online, the list shows both groups again.
        await AppDriver.WaitUntilAsync(async () => (await GroupsAsync(host, page)).Length == 2 && !Vm(page).IsBusy);

        // Dialogs.Enqueue stores the answer for the next dialog the app shows, so it must be
        // queued before Delete is pressed.
        Dialogs.Enqueue("Cancel");
        await PressRowAsync(host, page, Shorebirds, "Delete");
        await Dialogs.WaitForAsync(d => d.Title == "Delete download");
        // Waits for the row to leave its busy state, so the cancelled delete has run its course
        // before the folder is checked.
        await AppDriver.WaitUntilAsync(async () => (await RowAsync(host, page, Shorebirds))!.IsNotBusy);
        Assert.True(Directory.Exists(folder));

        Dialogs.Enqueue("Delete");
        await PressRowAsync(host, page, Shorebirds, "Delete");
        // After the confirmed delete, the folder, the index entry and the downloaded count are all
        // gone.
        await AppDriver.WaitUntilAsync(async () => !(await RowAsync(host, page, Shorebirds))!.IsDownloaded);
        Assert.False(Directory.Exists(folder));
        Assert.Null(await SecureStorageLocalVideoIndex.GetVideoAsync(Shorebirds));
        Assert.Equal("Downloaded: 0 / 20", await host.RunOnUiAsync(() => Vm(page).DownloadLimitDisplay));
    }

    [Fact]
    public async Task CancelClosesThePageAndAMissingSegmentFailsTheDownloadBothLeavingNothing()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await OpenVideosAsync(host);
        // The path is worked out first so that the test can assert afterwards that no partial
        // folder was left.
        string folder = await AssetFolderAsync(host, "birding-basics-01");
        var download = await OpenDownloadAsync(host, page, Binoculars, "1080p");
        var vm = (VideoDownloadViewModel)download.BindingContext;
        // Cancel is pressed while the download is under way (its first request is out).
        await host.RunOnUiAsync(() =>
        {
            AppDriver.Press(download, "Download");
            Assert.True(vm.IsDownloading);
            AppDriver.Press(download, "Cancel");
        });
        // Cancel returns to the list with no error, and it removes any partial folder and index
        // entry.
        await host.WaitForCurrentPageAsync<VideosPage>();
        Assert.Null(vm.ErrorMessage);
        Assert.False(Directory.Exists(folder));
        Assert.Null(await SecureStorageLocalVideoIndex.GetVideoAsync(Binoculars));
        Assert.False((await RowAsync(host, page, Binoculars))!.IsDownloaded);

        // With the segment moved aside, the server answers its request with 404; the finally block
        // moves it back for later tests.
        string segment = Path.Combine(_server.DataDir, "media", "birding-basics-01", "1080p", "seg001.ts");
        File.Move(segment, segment + ".away");
        try
        {
            vm = await StartDownloadAsync(host, page, Binoculars, "1080p");
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => vm.HasError && !vm.IsDownloading));
            // The error names the variant-relative segment path and the HTTP status, and the
            // download page stays open to show it.
            Assert.Equal("Failed downloading segment 1080p/seg001.ts. StatusCode: NotFound", vm.ErrorMessage);
            Assert.IsType<VideoDownloadPage>(host.CurrentPage);
            // A failed download also leaves no folder and no index entry behind.
            Assert.False(Directory.Exists(folder));
            Assert.Null(await SecureStorageLocalVideoIndex.GetVideoAsync(Binoculars));
        }
        finally
        {
            File.Move(segment + ".away", segment);
        }
    }

    [Fact]
    public async Task TwentyDownloadsBlockAnotherAndTooLittleSpaceRefusesTheDownload()
    {
        // Twenty more videos held by the reader, all downloaded (recorded in the app's own index).
        long[] extra = Enumerable.Range(7001, 20).Select(i => (long)i).ToArray();
        string playlist = Path.Combine(_server.DataDir, "media", "stats-review-01", "1080p", "stats-review-01.m3u8");
        // EditData changes the server's JSON: each extra video is added to the catalogue and to
        // the first user's list of videos.
        _server.EditData(d =>
        {
            foreach (long id in extra)
            {
                d["Videos"]!.AsArray().Add(new JsonObject { ["VideoDbId"] = id, ["AssetId"] = $"extra-{id}", ["SeminarTitle"] = "Extras", ["Title"] = $"Extra {id}", ["EncryptionKey"] = "", ["DurationSeconds"] = 4 });
                d["Users"]![0]!["Videos"]!.AsArray().Add(new JsonObject { ["VideoDbId"] = id, ["Expiration"] = "2099-12-31T23:59:59Z" });
            }
            // Means and Medians claims a very long running time, and its 1080p playlist is gone:
            // that size is estimated from the master playlist's bandwidth.
            d["Videos"]![2]!["DurationSeconds"] = 2_000_000_000;
        });
        // Moving the 1080p variant playlist aside makes the app estimate that size from the master
        // playlist's bandwidth.
        File.Move(playlist, playlist + ".away");
        try
        {
            await using var host = await AppDriver.StartAsync();
            await AppDriver.SignInAsync(host);
            // The extras are written straight into the app's local index as 360p downloads, which
            // brings the count to 20 without downloading anything; SaveAsync stores the index.
            foreach (long id in extra)
                await SecureStorageLocalVideoIndex.AddOrUpdateAsync(new Eureka.Models.DrmVideo { VideoDbId = id, AssetId = $"extra-{id}", DownloadVariant = "360p" });
            await SecureStorageLocalVideoIndex.SaveAsync();
            var page = await OpenVideosAsync(host, signIn: false);
            Assert.Equal("Downloaded: 20 / 20", await host.RunOnUiAsync(() => Vm(page).DownloadLimitDisplay));
            // OK is queued for the limit dialog; the download page never opens.
            Dialogs.Enqueue("OK");
            await TapGroupAsync(host, page, "Statistics Review");
            await PressRowAsync(host, page, Means, "Download");
            await Dialogs.WaitForAsync(d => d.Title == "Download Limit Reached");
            Assert.IsType<VideosPage>(host.CurrentPage);

            // Removing one entry frees a slot, and LoadVideosAsync reloads the list so the count
            // is worked out again.
            await SecureStorageLocalVideoIndex.RemoveAsync(extra[0], save: true);
            await host.RunOnUiAsync(() => Vm(page).LoadVideosAsync());
            var download = await OpenDownloadAsync(host, page, Means, "1080p");
            var vm = (VideoDownloadViewModel)download.BindingContext;
            // The very long duration multiplied by the bandwidth makes the 1080p estimate large
            // enough to be shown in GB.
            Assert.EndsWith(" GB", vm.Size1080Display);
            await AppDriver.ClickAsync(host, download, "Download");
            await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => vm.HasError));
            // The refusal quotes the same size shown for 1080p; the download never starts and no
            // folder is created.
            Assert.Equal($"Not enough storage. Need {vm.Size1080Display} free.", vm.ErrorMessage);
            Assert.False(vm.IsDownloading);
            Assert.False(Directory.Exists(await AssetFolderAsync(host, "stats-review-01")));
        }
        finally
        {
            File.Move(playlist + ".away", playlist);
            _server.EditData(d =>
            {
                // Takes the extras out of both arrays; ToList copies the matches first, because
                // removing items from a JsonArray while enumerating it would throw. The duration
                // is then set back to 15.
                foreach (var list in new[] { d["Videos"]!.AsArray(), d["Users"]![0]!["Videos"]!.AsArray() })
                    foreach (var v in list.Where(v => extra.Contains((long)v!["VideoDbId"]!)).ToList()) list.Remove(v);
                d["Videos"]![2]!["DurationSeconds"] = 15;
            });
        }
    }

    // ---- Job 12: the player page and what its web view fetches from the app's local web server ----

    private static async Task<Uri> OpenPlayerAsync(AppHost host, VideosPage page, long videoDbId)
    {
        await PressRowAsync(host, page, videoDbId, "Play");
        var player = await host.WaitForCurrentPageAsync<VideoPlayerPage>();
        // The WebView's source is a URL on the app's local web server; every later request in the
        // test is resolved against it.
        return new Uri(await host.RunOnUiAsync(() => ((UrlWebViewSource)AppDriver.Find<WebView>(player, "MyWebView").Source).Url));
    }

    /// <summary>The player page's injected window.EurekaVideo settings.</summary>
    private static async Task<JsonNode> PlayerSettingsAsync(HttpClient http, Uri source)
    {
        string html = await http.GetStringAsync(source);
        Assert.Contains("<script src=\"/hls.min.js\"></script>", html);
        // The settings are a JSON literal assigned to window.EurekaVideo; the text from just after
        // the assignment up to the first ";</script>" is parsed.
        int start = html.IndexOf("window.EurekaVideo = ", StringComparison.Ordinal) + "window.EurekaVideo = ".Length;
        return JsonNode.Parse(html[start..html.IndexOf(";</script>", start, StringComparison.Ordinal)])!;
    }

    /// <summary>
    /// Resolving the absolute path against the source keeps the local server's host and port.
    /// </summary>
    private static Task<HttpResponseMessage> PostProgressAsync(HttpClient http, Uri source, string json) =>
        http.PostAsync(new Uri(source, "/videoprogress"), new StringContent(json));

    [Fact]
    public async Task PlayerServesTheLocalPlaylistsKeyAndSegmentsAndResumesWhereItWasLeft()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await OpenVideosAsync(host);
        // Downloads 360p first, so the player serves local files.
        await DownloadAsync(host, page, Binoculars, "360p");
        using var http = new HttpClient();

        var source = await OpenPlayerAsync(host, page, Binoculars);
        var settings = await PlayerSettingsAsync(http, source);
        // With no saved progress, playback starts at 0 at normal speed.
        Assert.Equal(("birding-basics-01", 0.0, 1.0), ((string)settings["assetId"]!, (double)settings["startTime"]!, (double)settings["playbackSpeed"]!));
        // The downloaded subtitles, whose tracks the page adds.
        Assert.Equal("[\"en-US\"]", settings["subtitleLanguages"]!.ToJsonString());

        // As hls.js: the master playlist, the downloaded variant, its key, its segments.
        var master = new Uri(source, "/hls/birding-basics-01.m3u8");
        Assert.Contains("360p/birding-basics-01.m3u8", await http.GetStringAsync(master));
        var variant = new Uri(master, "360p/birding-basics-01.m3u8");
        var lines = (await http.GetStringAsync(variant)).Split('\n');
        // Cuts the key address out of the URI attribute, between URI=" and the closing quote.
        string keyUri = lines.Single(l => l.StartsWith("#EXT-X-KEY:")).Split("URI=\"")[1].TrimEnd('"');
        Assert.Equal("/videokey/birding-basics-01", keyUri);
        byte[] key = await http.GetByteArrayAsync(new Uri(variant, keyUri));
        Assert.Equal(Convert.FromBase64String("PE8aK42eD3prXE0+LxoLnA=="), key);
        // The local segments are the storage's, as downloaded.
        var segments = lines.Where(l => l.EndsWith(".ts")).ToArray();
        // The downloaded 360p playlist of this video lists three segments, each served byte for
        // byte as the storage holds it.
        Assert.Equal(3, segments.Length);
        foreach (string segment in segments)
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.DataDir, "media", "birding-basics-01", "360p", segment)),
                await http.GetByteArrayAsync(new Uri(variant, segment)));

        // Too long offline: the licence page covers the player, which stops; reconnected, the player loads again.
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        // Moves the last licence check 30 days back, so the offline licence check below fails.
        await HttpAuthService.UpdateLicenseInfo(DateTime.Now.AddDays(-30), null);
        await LicenceTests.CheckOfflineLicenceAsync(host);
        await host.WaitForCurrentPageAsync<LicenseCheckRequiredPage>();
        // Polls until a request to the player's server throws, which shows that the server has
        // stopped.
        await AppDriver.WaitUntilAsync(async () => { try { await http.GetAsync(source); return false; } catch (HttpRequestException) { return true; } });
        await host.RunOnUiAsync(() => Network.SetOnline(true));
        var player = await host.WaitForCurrentPageAsync<VideoPlayerPage>();
        string PlayerUrl() => ((UrlWebViewSource)AppDriver.Find<WebView>(player, "MyWebView").Source).Url;
        // After reconnecting, the web view's source may not yet be the server address; once it
        // starts with "http", it is read again, because the new server may use another port.
        await AppDriver.WaitUntilAsync(() => host.RunOnUiAsync(() => PlayerUrl().StartsWith("http")));
        source = new Uri(await host.RunOnUiAsync(PlayerUrl));
        Assert.Equal("birding-basics-01", (string)(await PlayerSettingsAsync(http, source))["assetId"]!);

        // Saves a resume point at 7.5 s together with a subtitle language and a speed of 1.5.
        var saved = await PostProgressAsync(http, source, """{"positionSeconds":7.5,"durationSeconds":12,"ended":false,"subtitleCode":"en-US","playbackSpeed":1.5}""");
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        // Back leaves the player and stops its web server.
        await TapAsync(host, AppDriver.Find<Border>(host.CurrentPage!, "BackButtonHost"));
        await host.WaitForCurrentPageAsync<VideosPage>();
        // After Back, requests to the old address fail because the server has stopped.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(source));

        source = await OpenPlayerAsync(host, page, Binoculars);
        settings = await PlayerSettingsAsync(http, source);
        // The reopened player resumes at the saved position, speed and subtitle language.
        Assert.Equal((7.5, 1.5, "en-US"), ((double)settings["startTime"]!, (double)settings["playbackSpeed"]!, (string)settings["subtitleLanguage"]!));
        // Played to the end: no resume point is kept.
        await PostProgressAsync(http, source, """{"positionSeconds":12,"durationSeconds":12,"ended":true,"subtitleCode":"","playbackSpeed":1}""");
        // A report with ended true clears the resume point, so GetPosition reads 0.
        Assert.Equal(0, VideoPositionService.GetPosition(Binoculars));
    }

    [Fact]
    public async Task PlayerFetchesAMissingSegmentFromStorageButServesPlaylistsFromTheDownloadOnly()
    {
        await using var host = await AppDriver.StartAsync();
        var page = await OpenVideosAsync(host);
        await DownloadAsync(host, page, Binoculars, "360p");
        string segment = Path.Combine(await AssetFolderAsync(host, "birding-basics-01"), "360p", "seg001.ts");
        // Deletes one downloaded segment, so the player must fetch it from the storage.
        File.Delete(segment);
        using var http = new HttpClient();
        var source = await OpenPlayerAsync(host, page, Binoculars);

        // The local server fetches the missing segment from the storage, serves it and writes it
        // back into the download folder; that write is polled for because it can finish after the
        // response.
        byte[] served = await http.GetByteArrayAsync(new Uri(source, "/hls/360p/seg001.ts"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_server.DataDir, "media", "birding-basics-01", "360p", "seg001.ts")), served);
        await AppDriver.WaitUntilAsync(() => Task.FromResult(File.Exists(segment)));
        Assert.Equal(served, File.ReadAllBytes(segment));

        // The 720p variant was not downloaded; the storage's playlist would carry its key address.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(new Uri(source, "/hls/720p/birding-basics-01.m3u8"))).StatusCode);
        // An encoded "../" in a segment name is refused with 400 before any file is read.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(new Uri(source, "/hls/360p/..%2F..%2Fsecret.ts"))).StatusCode);
    }
}
