// Host stand-in for the MAUI platform: starts the app as a platform does (MauiProgram.CreateMauiApp(),
// the IApplication from its services, IApplication.CreateWindow, the window's handler and MauiContext,
// the Windows OnLaunched lifecycle event), realizes the page on screen, sends it Appearing/Disappearing
// as navigation changes it, and prints each page it shows. Tests drive the running app through it.
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;

namespace Host;

public sealed class HostOptions
{
    /// <summary>The data folder; default EUREKA_DATA_DIR, else ~/.eureka.</summary>
    public string? DataDir { get; init; }

    /// <summary>Start offline; default: EUREKA_OFFLINE is 1 or true.</summary>
    public bool? Offline { get; init; }

    /// <summary>
    /// An exception escaping the UI thread ends the process, as on a real platform (after the app's
    /// AppDomain.UnhandledException handler). Off (recorded in UnhandledExceptions) for tests.
    /// </summary>
    public bool CrashOnUnhandledException { get; init; }
}

/// <summary>The running app on the host stand-in. One at a time in a process (MAUI's statics).</summary>
public sealed class AppHost : IAsyncDisposable
{
    public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(15);

    private static readonly SemaphoreSlim s_oneAtATime = new(1, 1);
    private static AppHost? s_current;
    private static UiThread? s_ui;

    private readonly HostOptions _options;
    private readonly UiThread _ui;
    private readonly RecordList<Page> _shown = new();
    private readonly List<Exception> _unhandled = new();
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IServiceScope? _windowScope;
    private UiDispatcherTimer? _poll;
    private Page? _current;
    private bool _stopping;

    /// <summary>The app running now, if any.</summary>
    public static AppHost? Current => s_current;

    public string DataDir { get; }
    public MauiApp MauiApp { get; private set; } = null!;
    public Application Application { get; private set; } = null!;
    public Window Window { get; private set; } = null!;
    public UiThread Ui => _ui;

    /// <summary>The page on screen (top of the modal stack, else the shell's current page).</summary>
    public Page? CurrentPage => _current;

    /// <summary>Every page shown since the start, in order.</summary>
    public IReadOnlyList<Page> PagesShown => _shown.Snapshot();

    /// <summary>Exceptions that escaped to the UI thread (when not crashing on them).</summary>
    public IReadOnlyList<Exception> UnhandledExceptions
    {
        get { lock (_unhandled) return _unhandled.ToArray(); }
    }

    /// <summary>Completes when the app has stopped (StopAsync, Application.Quit).</summary>
    public Task Completion => _completion.Task;

    private AppHost(HostOptions options)
    {
        _options = options;
        DataDir = DataFolder.Resolve(options.DataDir);
        // One UI thread for the process, as the app's statics (timers, caches) outlive a restart too.
        _ui = s_ui ??= new UiThread("UI thread", OnUnhandledException);
    }

    /// <summary>
    /// Starts the app and returns once its window exists and its first page has appeared. Waits for
    /// the previous app in this process to stop first.
    /// </summary>
    public static async Task<AppHost> StartAsync(HostOptions? options = null)
    {
        options ??= new HostOptions();
        if (!await s_oneAtATime.WaitAsync(DefaultTimeout * 4).ConfigureAwait(false))
            throw new InvalidOperationException("Another app is still running in this process: stop it first.");
        AppHost? host = null;
        try
        {
            host = new AppHost(options);
            s_current = host;
            await host._ui.InvokeAsync(host.Launch).ConfigureAwait(false);
            return host;
        }
        catch
        {
            if (host is not null) await host.StopAsync().ConfigureAwait(false);
            else s_oneAtATime.Release();
            throw;
        }
    }

    private bool Launch()
    {
        var offline = _options.Offline ?? IsSet(Environment.GetEnvironmentVariable("EUREKA_OFFLINE"));
        Essentials.Install(DataDir, offline);
        HostPrintService.Instance.Open(DataDir);
        DependencyService.Register<IFontNamedSizeService, WindowsNamedFontSizes>();
        InstallMainThread();
        Microsoft.Maui.Dispatching.DispatcherProvider.SetCurrent(UiDispatcherProvider.Instance);
        Dialogs.s_shown.Clear();
        Console.WriteLine($"[host] data folder {DataDir}{(offline ? " (offline)" : "")}");

        // What MauiWinUIApplication.OnLaunched does, without WinUI.
        MauiApp = Eureka.MauiProgram.CreateMauiApp();
        InstallMainThread(); // MAUI's own bridge may have replaced it during Build; same thread either way
        var services = MauiApp.Services;
        var appContext = new MauiContext(new HostServices(services));
        var app = services.GetRequiredService<IApplication>();
        Application = app as Application ?? throw new InvalidOperationException("The app is not a MAUI Controls Application.");
        Application.Handler = new HostHandler(appContext, "application", OnApplicationCommand);

        _windowScope = services.CreateScope();
        var windowContext = new MauiContext(new HostServices(_windowScope.ServiceProvider));
        foreach (var init in windowContext.Services.GetServices<IMauiInitializeScopedService>())
            init.Initialize(windowContext.Services);
        Window = app.CreateWindow(new ActivationState(windowContext)) as Window
                 ?? throw new InvalidOperationException("CreateWindow returned no MAUI Controls Window.");
        Window.Handler = new HostHandler(windowContext, "window");
        Window.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Window.Page)) OnRootPage();
        };
        // A platform gives each page a handler as it realizes it; here it is platform-enabled on entering
        // the window's tree, before it appears (so its dialogs show at once). A web view gets the handler
        // of a web view that shows nothing: its scripts run nowhere and answer nothing, and a page it is
        // sent to is only fetched, then reported navigated as the fetch went.
        Window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page added) added.IsPlatformEnabled = true;
            else if (e.Element is WebView web && web.Handler is null && Window.Handler?.MauiContext is { } context)
            {
                web.Handler = new HostHandler(context, "web view", (_, args) => (args as EvaluateJavaScriptAsyncRequest)?.TrySetResult(null!));
                web.PropertyChanged += (_, p) =>
                {
                    if (p.PropertyName == WebView.SourceProperty.PropertyName && web.Source is UrlWebViewSource { Url: { } url })
                        _ = LoadAsync(web, url);
                };
            }
        };
        Window.ModalPushed += (_, _) => Refresh();
        Window.ModalPopped += (_, _) => Refresh();
        OnRootPage();

        // As on Windows: the window is created, OnLaunched is raised, then the window is activated
        // and its page appears.
        var iwindow = (IWindow)Window;
        iwindow.Created();
        RaiseLifecycleEvent(services, "OnLaunched");
        iwindow.Activated();
        Refresh();

        // A platform's render loop, reduced: the page on screen is re-checked now and then.
        _poll = new UiDispatcherTimer(_ui) { Interval = TimeSpan.FromMilliseconds(100) };
        _poll.Tick += (_, _) => Refresh();
        _poll.Start();
        return true;
    }

    private void InstallMainThread()
    {
        var ui = _ui;
        Essentials.SetMainThread(() => ui.IsCurrent, action => ui.Post(action));
    }

    /// <summary>Gives the window's root page a handler: platform-enabled, and the AlertManager subscribed.</summary>
    private void OnRootPage()
    {
        if (Window.Page is { } page && page.Handler is null && Window.Handler?.MauiContext is { } context)
        {
            page.Handler = new HostHandler(context, "root page");
            if (page is Shell shell)
            {
                shell.Navigated += (_, _) => Refresh();
                shell.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(Shell.CurrentItem)) _ui.Post(Refresh);
                };
            }
        }
        _ui.Post(Refresh);
    }

    private static readonly HttpClient s_web = new();

    private async Task LoadAsync(WebView web, string url)
    {
        var result = WebNavigationResult.Failure;
        try
        {
            using var response = await s_web.GetAsync(url).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) result = WebNavigationResult.Success;
        }
        catch (HttpRequestException) { }
        if (_stopping) return;
        await _ui.InvokeAsync(() =>
        {
            ((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, web.Source, url, result));
            return true;
        }).ConfigureAwait(false);
    }

    /// <summary>Realizes the page on screen and, if it changed, sends Disappearing/Appearing and prints it.</summary>
    private void Refresh()
    {
        if (_stopping || Window is null) return;
        var page = VisiblePage();
        if (page == _current) return;
        var previous = _current;
        _current = page;
        previous?.SendDisappearing();
        if (page is null) return;
        page.IsPlatformEnabled = true;
        var modal = Window.Navigation.ModalStack.Contains(page) || Window.Page?.Navigation.ModalStack.Contains(page) == true;
        Console.WriteLine($"[page] {page.GetType().Name}{(modal ? " (modal)" : "")}");
        _shown.Add(page);
        page.SendAppearing();
    }

    private Page? VisiblePage()
    {
        var root = Window.Page;
        var modals = Window.Navigation.ModalStack;
        if (modals.Count == 0 && root is not null) modals = root.Navigation.ModalStack;
        return modals.Count > 0 ? Top(modals[^1]) : Top(root);
    }

    private static Page? Top(Page? page)
    {
        switch (page)
        {
            case Shell shell:
                var section = shell.CurrentItem?.CurrentItem;
                if (section is null) return shell;
                var stack = section.Navigation.NavigationStack;
                if (stack.Count > 1 && stack[^1] is { } pushed) return Top(pushed);
                if (section.CurrentItem is IShellContentController content) return Top(content.GetOrCreateContent());
                return shell;
            case NavigationPage navigation:
                return Top(navigation.CurrentPage) ?? navigation;
            case FlyoutPage flyout:
                return Top(flyout.Detail) ?? flyout;
            case TabbedPage tabbed:
                return Top(tabbed.CurrentPage) ?? tabbed;
            default:
                return page;
        }
    }

    private static void RaiseLifecycleEvent(IServiceProvider services, string name)
    {
        var lifecycle = services.GetService<ILifecycleEventService>();
        if (lifecycle is null || !lifecycle.ContainsEvent(name)) return;
        foreach (var handler in lifecycle.GetEventDelegates<Delegate>(name))
        {
            // Platform arguments (the WinUI application, its launch arguments) have no stand-in.
            var args = handler.Method.GetParameters()
                .Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            handler.DynamicInvoke(args);
        }
    }

    private void OnApplicationCommand(string command, object? args)
    {
        if (command == "Terminate") _ = StopAsync();
    }

    private static void OnUnhandledException(Exception ex)
    {
        Console.WriteLine($"[host] unhandled exception on the UI thread: {ex}");
        if (s_current is not { } host) return;
        if (host._options.CrashOnUnhandledException) ExceptionDispatchInfo.Throw(ex);
        lock (host._unhandled) host._unhandled.Add(ex);
    }

    // ---- for tests ----

    /// <summary>Waits until a page of type T is on screen (or has been shown since the start).</summary>
    public async Task<T> WaitForPageAsync<T>(TimeSpan? timeout = null) where T : Page =>
        (T)await WaitForPageAsync(p => p is T, timeout).ConfigureAwait(false);

    /// <summary>Waits until a page matching the predicate is on screen (or was shown since the start).</summary>
    public Task<Page> WaitForPageAsync(Func<Page, bool> predicate, TimeSpan? timeout = null) =>
        _shown.WaitForAsync(predicate, timeout ?? DefaultTimeout, "page");

    /// <summary>Waits until a page of type T is the current page.</summary>
    public async Task<T> WaitForCurrentPageAsync<T>(TimeSpan? timeout = null) where T : Page
    {
        var until = DateTime.UtcNow + (timeout ?? DefaultTimeout);
        while (true)
        {
            if (_current is T page) return page;
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"{typeof(T).Name} is not on screen; current: {_current?.GetType().Name ?? "none"}");
            await Task.Delay(20).ConfigureAwait(false);
        }
    }

    public Task RunOnUiAsync(Action action) => _ui.InvokeAsync(() => { action(); return true; });
    public Task<T> RunOnUiAsync<T>(Func<T> func) => _ui.InvokeAsync(func);
    public Task RunOnUiAsync(Func<Task> func) => _ui.InvokeAsync(func).Unwrap();
    public Task<T> RunOnUiAsync<T>(Func<Task<T>> func) => _ui.InvokeAsync(func).Unwrap();

    /// <summary>Closes the window (Deactivated, Destroying), disposes the app's services and lets the next app start.</summary>
    public async Task StopAsync()
    {
        if (_stopping) { await Completion.ConfigureAwait(false); return; }
        _stopping = true;
        try
        {
            _poll?.Stop();
            if (Window is not null)
            {
                await _ui.InvokeAsync(() =>
                {
                    var iwindow = (IWindow)Window;
                    if (Window.IsActivated) iwindow.Deactivated();
                    iwindow.Destroying();
                    return true;
                }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[host] while closing the window: {ex.Message}");
        }
        finally
        {
            _windowScope?.Dispose();
            (MauiApp as IDisposable)?.Dispose();
            Dialogs.Clear();
            if (s_current == this) s_current = null;
            s_oneAtATime.Release();
            Console.WriteLine("[host] stopped");
            _completion.TrySetResult();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private static bool IsSet(string? value) =>
        value is not null && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));
}
