using System.Reflection;
using Eureka.Services;
using Eureka.ViewModels;
using Eureka.Views;
using Eureka.Views.Platforms.Windows;
using Host;

namespace Eureka.Tests;

/// <summary>
/// Drives the running app as a user does: the pages' own controls, on the UI thread of the host
/// stand-in.
/// </summary>
public static class AppDriver
{
    public const string ReaderEmail = "reader@example.com";
    public const string ReaderPassword = "reader-pass";
    public const string FieldGuideId = "3f2b8c1e-5a47-4d2e-9b61-0c7d4e8a1f01";
    public const string StudyNotesId = "8d4e2f70-1c3b-4a9e-b5d2-6f0a9c3e7b02";

    /// <summary>
    /// Starts the app as a new process would: the app's in-memory caches, which outlive a stop in
    /// this one test process, are emptied first. Without a data folder it is a new install.
    /// </summary>
    public static async Task<AppHost> StartAsync(string? dataDir = null, bool offline = false)
    {
        if (s_started)
        {
            // Work the previous app left running (a list load, a licence check) can still write
            // the caches; a new process would not see it.
            await Task.Delay(1000);
            await ResetAppCachesAsync();
        }
        s_started = true;
        return await AppHost.StartAsync(new HostOptions
        {
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("eureka-app-").FullName,
            Offline = offline,
        });
    }

    private static bool s_started;

    private static async Task ResetAppCachesAsync()
    {
        typeof(SecureStorageCredentialsStore).GetField("_currentUserCredentials", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, null);
        SecureStorageLocalVideoIndex.ResetMemoryCache();
        await SecureStorageLocalDocumentIndex.ResetMemoryCacheAsync();
        await HttpDocumentsService.ClearMemoryCacheAsync();
        await HttpVideosService.ClearMemoryCacheAsync();
        // The content open for the licence timer, which a stop with the viewer or player on screen leaves set.
        var timer = typeof(App).Assembly.GetType("Eureka.Services.TimerValidateLicenseService")!;
        timer.GetMethod("SetCurrentDocument")!.Invoke(null, [null]);
        timer.GetMethod("SetCurrentVideo")!.Invoke(null, [null]);
    }

    public static T Find<T>(Element root, string name) where T : Element =>
        root.FindByName<T>(name) ?? throw new InvalidOperationException($"No {typeof(T).Name} named {name}");

    public static Task ClickAsync(AppHost host, Button button) =>
        host.RunOnUiAsync(() => ((IButtonController)button).SendClicked());

    /// <summary>Clicks the button with this text that is on screen (it and its containers visible); on the UI thread.</summary>
    public static void Press(Element root, string text) =>
        ((IButtonController)root.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text && Shown(b))).SendClicked();

    public static Task ClickAsync(AppHost host, Element root, string text) => host.RunOnUiAsync(() => Press(root, text));

    private static bool Shown(Element e) => e is not VisualElement v || (v.IsVisible && (e.Parent is null || Shown(e.Parent)));

    /// <summary>Fills the Windows sign-in view and presses Submit; returns the view.</summary>
    public static async Task<LoginPageView> SubmitSignInAsync(AppHost host, string email, string password, int? vendorIndex)
    {
        var login = await host.WaitForCurrentPageAsync<LoginPage>();
        var view = await host.RunOnUiAsync(() => (LoginPageView)Find<ContentView>(login, "PlatformViewContainer").Content);
        await host.RunOnUiAsync(() =>
        {
            Find<Entry>(view, "Username").Text = email;
            Find<Entry>(view, "Password").Text = password;
            Find<Picker>(view, "Vendor").SelectedIndex = vendorIndex ?? -1;
        });
        var submit = Find<Button>(view, "SubmitButton");
        await ClickAsync(host, submit);
        await WaitUntilAsync(() => host.RunOnUiAsync(() => submit.IsEnabled));
        return view;
    }

    public static async Task<DocumentsPage> SignInAsync(AppHost host)
    {
        await SubmitSignInAsync(host, ReaderEmail, ReaderPassword, 0);
        return await host.WaitForCurrentPageAsync<DocumentsPage>();
    }

    /// <summary>The documents list's rows, once it has loaded that many.</summary>
    public static async Task<DocumentViewModel[]> DocumentRowsAsync(AppHost host, DocumentsPage page, int count)
    {
        var list = (DocumentsViewModel)page.BindingContext;
        await WaitUntilAsync(() => host.RunOnUiAsync(() => !list.IsBusy && list.Documents.Count == count));
        return await host.RunOnUiAsync(() => list.Documents.ToArray());
    }

    /// <summary>Taps the document's row, as the list's selection does.</summary>
    public static async Task TapDocumentAsync(AppHost host, DocumentsPage page, string contentId)
    {
        var list = (DocumentsViewModel)page.BindingContext;
        var id = Guid.Parse(contentId);
        await WaitUntilAsync(() => host.RunOnUiAsync(() => !list.IsBusy && list.Documents.Any(d => d.DrmDocument.ContentId == id)));
        await host.RunOnUiAsync(() => Find<CollectionView>(page, "DocumentsCollectionView").SelectedItem =
            list.Documents.Single(d => d.DrmDocument.ContentId == id));
    }

    /// <summary>Taps the document's row and returns the viewer page's address once the viewer is loaded.</summary>
    public static async Task<Uri> OpenViewerAsync(AppHost host, DocumentsPage page, string contentId)
    {
        await TapDocumentAsync(host, page, contentId);
        var viewer = await host.WaitForCurrentPageAsync<PdfViewerPage>();
        var web = Find<WebView>(viewer, "MyWebView");
        await WaitUntilAsync(() => host.RunOnUiAsync(() => web.Source is UrlWebViewSource));
        return new Uri(await host.RunOnUiAsync(() => ((UrlWebViewSource)web.Source).Url));
    }

    /// <summary>The row as the list's own template builds it, with its download switch turned by the user.</summary>
    public static Task ToggleDownloadAsync(AppHost host, DocumentsPage page, DocumentViewModel row, bool on) =>
        host.RunOnUiAsync(() =>
        {
            var cell = (View)Find<CollectionView>(page, "DocumentsCollectionView").ItemTemplate.CreateContent();
            cell.BindingContext = row;
            cell.GetVisualTreeDescendants().OfType<Switch>().Single().IsToggled = on;
        });

    public static async Task WaitUntilAsync(Func<Task<bool>> condition, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? AppHost.DefaultTimeout);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }

    public static Task<string> LabelAsync(AppHost host, Element root, string name) =>
        host.RunOnUiAsync(() => Find<Label>(root, name).Text ?? "");
}
