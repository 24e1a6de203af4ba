using Eureka.Services;
using static Eureka.Utils.AppLogger;

namespace Eureka;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class App : Application
{
    private static readonly TimeSpan CrashReportGracePeriod = TimeSpan.FromSeconds(5);

    public App()
    {
        InitializeComponent();
#if !MACCATALYST
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
#endif
        AppContext.SetSwitch("Switch.System.Windows.Forms.DoNotCatchUnhandledExceptions", true);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new AppShell());
    }

    public static string AppVersionLabel
    {
        get
        {
            var buildNumber = AppInfo.BuildString;

            var buildLabel = string.Empty;
            if (!string.IsNullOrWhiteSpace(buildNumber) && !buildNumber.Equals("0"))
                buildLabel = $"({buildNumber})";

            return $"v{AppInfo.VersionString} {buildLabel}";
        }
    }

    void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            Logger.Error(e.Exception);
            ReportErrorAsync(e.Exception);
            e.SetObserved();
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            if (e.ExceptionObject is Exception ex)
            {
                Logger.Error(ex);
                RunAppErrorListener(ex);
            }
            else
                Logger.Error($"Unhandled exception: {e.ExceptionObject}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    private static async Task ReportErrorAsync(Exception exception)
    {
        try
        {
            await HttpAppErrorListener.OnError(exception).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }

    private void RunAppErrorListener(Exception exception)
    {
        try
        {
            Task.Run(() => ReportErrorAsync(exception)).Wait(CrashReportGracePeriod);
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }
}
