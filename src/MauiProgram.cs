using CommunityToolkit.Maui;
using Eureka.Controls;
using Eureka.Services;
using Eureka.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Microsoft.Maui.LifecycleEvents;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
#if WINDOWS
using Windows.Graphics;
#endif

namespace Eureka;

/// <summary>
/// Provides the entry point to configure and create a .NET MAUI application for Windows platform.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Configures the platform lifecycle events for the application.
    /// </summary>
    private static void ConfigurePlatformLifecycle(ILifecycleBuilder events)
    {
#if WINDOWS
        events.AddWindows(
            win =>
            {
                win.OnLaunched(
                    (_, _) =>
                    {
                        Windows.Foundation.TypedEventHandler<object, Microsoft.UI.Xaml.WindowActivatedEventArgs> activatedHandler = (_, e) =>
                        {
                            // Pause the license timers while the window is inactive
                            if (e.WindowActivationState == Microsoft.UI.Xaml.WindowActivationState.Deactivated)
                            {
                                TimerLicenseCheckService.Stop();
                                TimerValidateLicenseService.Stop();
                            }
                            else
                            {
                                // Any state other than Deactivated (CodeActivated or
                                // PointerActivated) resumes both timers.
                                TimerLicenseCheckService.Start();
                                TimerValidateLicenseService.Start();
                            }
                        };

                        // Only the first MAUI window is hooked; any window opened later does not
                        // pause or resume the licence timers.
                        var mauiWindow = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
                        // If the native window is not available yet, no activation handler is
                        // attached and the timers simply run continuously after the start below.
                        if (mauiWindow?.Handler?.PlatformView is Microsoft.UI.Xaml.Window mauiWindowsWindow)
                        {
                            mauiWindowsWindow.Activated += activatedHandler;
                        }

                        // Timers start at launch regardless of activation, since the Activated
                        // handler only reacts to later state changes.
                        TimerLicenseCheckService.Start();
                        TimerValidateLicenseService.Start();
                    }
                );
            }
        );
#else
        // Elsewhere the platform raises OnLaunched by name once the window exists; as above, the
        // licence timers start then and pause while the first window is inactive.
        events.AddEvent<Action>("OnLaunched", () =>
        {
            if (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault() is { } mauiWindow)
            {
                mauiWindow.Deactivated += (_, _) => { TimerLicenseCheckService.Stop(); TimerValidateLicenseService.Stop(); };
                mauiWindow.Activated += (_, _) => { TimerLicenseCheckService.Start(); TimerValidateLicenseService.Start(); };
            }

            TimerLicenseCheckService.Start();
            TimerValidateLicenseService.Start();
        });
#endif
    }

    /// <summary>
    /// Set by ConfigureLogging; stays null until CreateMauiApp has run, so readers must not rely on
    /// it before startup finishes.
    /// </summary>
    public static string LogFilePath { get; set; }

    /// <summary>
    /// Creates and configures the MAUI application instance.
    /// </summary>
    /// <returns>A configured MAUI application instance.</returns>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                fonts.AddFont("Font-Awesome-5-Brands-Regular-400.otf", "FontAwesomeBrands");
                fonts.AddFont("Font-Awesome-5-Regular-400.otf", "FontAwesomeRegular");
                fonts.AddFont("Font-Awesome-5-Solid-900.otf", "FontAwesomeSolid");
            });

        builder.UseMauiCommunityToolkit();

#if WINDOWS
        Microsoft.Maui.Handlers.WebViewHandler.Mapper.AppendToMapping("EurekaHardening", (handler, view) =>
        {
            // Only HardenedWebView instances are locked down; every other WebView keeps its
            // default context menus, dev tools and keys.
            if (view is not HardenedWebView)
            {
                return;
            }

            // Harden the WebView2 even if it was initialized before our mapping ran.
            var wv = handler.PlatformView;
            if (wv is null)
            {
                return;
            }

            // If the core was created before this mapping ran, CoreWebView2Initialized has already
            // fired, so settings must be applied now; the event below covers the later case.
            if (wv.CoreWebView2 is not null)
            {
                HardenWebView2(wv);
            }

            // The subscription is added each time this mapping runs for the view, so hardening may
            // run more than once; HardenWebView2 only assigns settings, so repeating it is
            // harmless.
            wv.CoreWebView2Initialized += (_, __) => HardenWebView2(wv);
        });
#endif

        builder.ConfigureLifecycleEvents(events =>
        {
            ConfigurePlatformLifecycle(events);
        });

        builder.ConfigureMauiHandlers(handlers =>
        {
            Microsoft.Maui.Handlers.SwitchHandler.Mapper.AppendToMapping("Custom", (h, _) =>
            {
#if WINDOWS
                // Empty On/Off text and zero MinWidth stop the WinUI ToggleSwitch from reserving
                // space for its labels.
                h.PlatformView.OffContent = string.Empty;
                h.PlatformView.OnContent = string.Empty;
                h.PlatformView.MinWidth = 0;
#endif
            });

        });

        // Logging is configured before Build so the host's logging providers include NLog when
        // services are created.
        ConfigureLogging(builder);
        var app = builder.Build();

        var appVersion = AppInfo.VersionString;
        var platform = DeviceInfo.Platform;
        AppLogger.Logger.Info($"=== MAUI App Starting | Version: {appVersion} | Platform: {platform} ===");

        return app;
    }

#if WINDOWS
    private static void HardenWebView2(Microsoft.UI.Xaml.Controls.WebView2 wv)
    {
        try
        {
            var coreWebView2 = wv.CoreWebView2;
            // Called from the mapper before initialization may have finished, so a null core means
            // there is nothing to configure yet.
            if (coreWebView2 is null)
            {
                return;
            }

            var settings = coreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsStatusBarEnabled = false;
        }
        catch
        {
            // Hardening is best-effort; never break UI startup.
        }
    }
#endif

    private static void ConfigureLogging(MauiAppBuilder builder)
    {
        var config = new LoggingConfiguration();

        var logsDir = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "logs");
        // NLog's FileTarget needs the directory to exist for the first write; AppDataDirectory
        // differs per install, so it is created on demand.
        if (!Directory.Exists(logsDir))
        {
            Directory.CreateDirectory(logsDir);
        }

        LogFilePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "logs", "app.log");
        var fileTarget = new FileTarget("logfile")
        {
            FileName = LogFilePath,
            Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=toString}"
        };

        var debugTarget = new DebuggerTarget("debugOutput")
        {
            Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=toString}"
        };

        config.AddTarget(fileTarget);
        config.AddRuleForAllLevels(fileTarget);
        config.AddTarget(debugTarget);
        config.AddRuleForAllLevels(debugTarget);

        // Assigning the configuration activates it globally; AddNLog below then routes
        // Microsoft.Extensions.Logging through these same targets.
        LogManager.Configuration = config;

        // NLog integration with MAUI
        builder.Logging.ClearProviders();
        // Trace lets every level reach NLog, where the all-level rules decide what is written.
        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
        builder.Logging.AddNLog();
    }
}
