/*
 * Checks licence enforcement and crash reporting. For licences, it reaches the app's timer
 * services through reflection and runs the code a tick would run. The licence tests push the
 * recorded last licence check back in time, expire a downloaded video, or withdraw an open
 * document on the server, and expect LicenseCheckRequiredPage or ValidateLicensePage. The crash
 * tests throw on the UI thread, leave a task faulted and unobserved, and raise the AppDomain event
 * directly. They then search the server's crash-reports.jsonl for lines carrying a unique marker.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;
using Host;

namespace Eureka.Tests;

/// <summary>Licence and expiry (job 13) and crash reports (job 14).</summary>
[Collection(AppCollection.Name)]
public class LicenceTests
{
    private readonly ContentServer _server;

    public LicenceTests(ContentServer server) => _server = server;

    /// <summary>
    /// Looks up a non-public static method by service type name and method name; the null-forgiving
    /// operators make a renamed type or method fail with a NullReferenceException at the first
    /// call.
    /// </summary>
    private static MethodInfo TimerMethod(string service, string name) =>
        typeof(App).Assembly.GetType("Eureka.Services." + service)!.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>The offline licence check, as the licence timer's tick starts it (the timer polls each minute).</summary>
    internal static Task CheckOfflineLicenceAsync(AppHost host) =>
        host.RunOnUiAsync(() => (Task)TimerMethod("TimerLicenseCheckService", "CheckLicenseAndNotifyAsync").Invoke(null, [CancellationToken.None])!);

    /// <summary>One tick of the validate-licence timer on the UI thread, as its dispatcher timer runs it each minute.</summary>
    private static Task TickValidateLicenceAsync(AppHost host) =>
        host.RunOnUiAsync(() => ((Func<bool>)TimerMethod("TimerValidateLicenseService", "CreateTimerTick").Invoke(null, null)!)());

    /// <summary>
    /// Waits for the validate-licence page, presses its Ok button, and expects the app to return to
    /// the documents list.
    /// </summary>
    private static async Task AcknowledgeValidateLicenseAsync(AppHost host)
    {
        var page = await host.WaitForCurrentPageAsync<ValidateLicensePage>();
        var ok = page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "Ok");
        await host.RunOnUiAsync(() => ((IButtonController)ok).SendPressed());
        await host.WaitForCurrentPageAsync<DocumentsPage>();
    }

    [Fact]
    public async Task TooLongOfflineShowsLicenceCheckRequiredUntilReconnected()
    {
        string dataDir = Directory.CreateTempSubdirectory("eureka-offline-").FullName;
        await using (var host = await AppDriver.StartAsync(dataDir))
        {
            await AppDriver.SignInAsync(host);
            // The list records the check with the smallest allowance of the user's documents: 7 days.
            await AppDriver.WaitUntilAsync(async () => (await HttpAuthService.GetUserAsync()).MaxDaysOffline == 7);
            await host.RunOnUiAsync(() => Network.SetOnline(false));

            // 6.9 days back is just inside the 7-day allowance, so the check pushes no modal.
            await HttpAuthService.UpdateLicenseInfo(DateTime.Now.AddDays(-6.9), null);
            await CheckOfflineLicenceAsync(host);
            // An empty modal stack means no licence page was pushed.
            Assert.Empty(await host.RunOnUiAsync(() => Shell.Current.Navigation.ModalStack.ToArray()));

            // The last check was made more than 7 days ago when the app starts again, still offline.
            await HttpAuthService.UpdateLicenseInfo(DateTime.Now.AddDays(-7.1), null);
        }

        await using (var host = await AppDriver.StartAsync(dataDir, offline: true))
        {
            await host.WaitForCurrentPageAsync<LicenseCheckRequiredPage>();
            // Reconnecting lets the app check the licence online and leave the page for the
            // documents list.
            await host.RunOnUiAsync(() => Network.SetOnline(true));
            await host.WaitForCurrentPageAsync<DocumentsPage>();
            // The online check records a new last-check time within the last minute.
            await AppDriver.WaitUntilAsync(async () => DateTime.Now - (await HttpAuthService.GetUserAsync()).LastLicenseCheck < TimeSpan.FromMinutes(1));
            Assert.Empty(host.UnhandledExceptions);
        }
    }

    [Fact]
    public async Task OpenVideoExpiredOfflineOrDocumentGoneFromTheServerLeadsToValidateLicense()
    {
        await using var host = await AppDriver.StartAsync();
        var documents = await AppDriver.SignInAsync(host);

        // A downloaded video whose expiration has passed since (as the download recorded it from the list).
        var video = (await HttpVideosService.GetVideosAsync()).Value.Videos.First();
        video.DownloadVariant = "720p";
        // Set to a minute ago in UTC, so it has already expired when the timer ticks.
        video.Expiration = DateTime.UtcNow.AddMinutes(-1);
        await SecureStorageLocalVideoIndex.AddOrUpdateAsync(video);
        await host.RunOnUiAsync(() => Shell.Current.GoToAsync("//Videos"));
        var videos = await host.WaitForCurrentPageAsync<VideosPage>();
        await host.RunOnUiAsync(() => ((VideosViewModel)videos.BindingContext).PlayDownloadedAsync(video.VideoDbId));
        await host.WaitForCurrentPageAsync<VideoPlayerPage>();
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        // Offline, the tick has only the local index to go on, where the video's expiration has
        // passed.
        await TickValidateLicenceAsync(host);
        await AcknowledgeValidateLicenseAsync(host);
        await host.RunOnUiAsync(() => Network.SetOnline(true));

        // The open document is withdrawn from the user on the server.
        await AppDriver.OpenViewerAsync(host, documents, AppDriver.StudyNotesId);
        JsonNode? held = null;
        _server.EditData(d =>
        {
            var list = d["Users"]![0]!["Documents"]!.AsArray();
            // Single fails if the Study Notes id is missing or appears twice.
            held = list.Single(x => (string)x!["ContentId"]! == AppDriver.StudyNotesId);
            list.Remove(held);
        });
        try
        {
            await HttpDocumentsService.ClearMemoryCacheAsync(); // the list cache's 15 minutes have passed
            await TickValidateLicenceAsync(host);
            await AcknowledgeValidateLicenseAsync(host);
        }
        finally
        {
            // Inserted at index 1, its place after the Field Guide; the removed node has no
            // parent, so it can be inserted as it is.
            _server.EditData(d => d["Users"]![0]!["Documents"]!.AsArray().Insert(1, held));
        }
    }

    /// <summary>
    /// Keeps only the crash-log lines containing the marker, so reports left by other tests are
    /// ignored; returns an empty array when no report was ever written.
    /// </summary>
    private string[] CrashReports(string marker)
    {
        string path = Path.Combine(_server.DataDir, "crash-reports.jsonl");
        return File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Contains(marker)).ToArray() : [];
    }

    [Fact]
    public async Task UnhandledExceptionOnTheUiThreadIsReportedToTheServer()
    {
        await using var host = await AppDriver.StartAsync();
        await host.WaitForCurrentPageAsync<LoginPage>();
        // A fresh GUID as the message tells this test's report apart from all others.
        string marker = Guid.NewGuid().ToString();

        // The throw happens inside the dispatched action, so it reaches the host's
        // unhandled-exception capture and not this test.
        host.Application.Dispatcher.Dispatch(() => throw new InvalidOperationException(marker));
        await AppDriver.WaitUntilAsync(() => Task.FromResult(host.UnhandledExceptions.Any(e => e.Message == marker)));
        // What the runtime does with an exception escaping a thread, before it ends the process.
        ExceptionHandling.RaiseAppDomainUnhandledExceptionEvent(host.UnhandledExceptions.Single(e => e.Message == marker));

        var report = JsonNode.Parse(CrashReports(marker).First())!;
        // Caller names the UI layer that reported the exception.
        Assert.Equal("WinUI", (string?)report["Caller"]);
        Assert.Equal("System.InvalidOperationException", (string?)report["ExceptionType"]);
        Assert.Equal(marker, (string?)report["ExceptionMessage"]);
        Assert.Contains(marker, (string?)report["Exception"]);
        Assert.False(string.IsNullOrEmpty((string?)report["StackTrace"]));
    }

    [Fact]
    public async Task UnobservedTaskExceptionIsReportedAndNothingIsSentOffline()
    {
        await using var host = await AppDriver.StartAsync();
        await host.WaitForCurrentPageAsync<LoginPage>();

        string unobserved = Guid.NewGuid().ToString();
        LeaveFaultedTask(unobserved);
        await AppDriver.WaitUntilAsync(() =>
        {
            GC.Collect(); // the runtime raises UnobservedTaskException when it finalizes the task
            GC.WaitForPendingFinalizers();
            // Polled because a finalizer may run only after a later collection.
            return Task.FromResult(CrashReports(unobserved).Length > 0);
        });

        string offline = Guid.NewGuid().ToString(), online = Guid.NewGuid().ToString();
        // Raised while offline, this report is expected to be dropped, not queued for later.
        await host.RunOnUiAsync(() => Network.SetOnline(false));
        ExceptionHandling.RaiseAppDomainUnhandledExceptionEvent(new InvalidOperationException(offline));
        await host.RunOnUiAsync(() => Network.SetOnline(true));
        // A report raised later, online, arrives; the offline one never does.
        ExceptionHandling.RaiseAppDomainUnhandledExceptionEvent(new InvalidOperationException(online));
        // Waiting for the online report first gives a queued offline report time to arrive, so the
        // empty check that follows means something.
        await AppDriver.WaitUntilAsync(() => Task.FromResult(CrashReports(online).Length > 0));
        Assert.Empty(CrashReports(offline));
    }

    /// <summary>
    /// NoInlining keeps the task inside its own stack frame, so once the method returns nothing
    /// holds it and the GC can finalize it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LeaveFaultedTask(string message)
    {
        // Waiting on the handle lets the task finish without observing its exception, unlike Wait
        // or await.
        var task = Task.Run(() => throw new InvalidOperationException(message));
        ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
    }
}
