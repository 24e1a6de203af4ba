/*
 * Uploads pending annotations on a repeating dispatcher timer. Start creates the timer once and
 * runs a first upload immediately. Stop only sets a pause flag, so the timer keeps ticking but
 * skips work until Start clears the flag. Each tick queues TryUploadAnnotations on the main thread
 * without awaiting it.
 */
using Eureka.Utils;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Eureka.Services;

static class TimerAnnotationsUploader
{
    static readonly int _pollTimeInSeconds = Constants.AnnotationsUploadTimerValue;

    static bool _isStarted;
    static bool _isPaused;

    static TimerAnnotationsUploader()
    {
    }

    public static void Start()
    {
        // A non-positive interval disables uploads entirely.
        if (_pollTimeInSeconds <= 0)
            return;

        _isPaused = false;

        // After Stop, a later Start resumes here by clearing the pause flag.
        if (_isStarted)
            return;

        _isPaused = false;

        //Initialize if needed
        if (Application.Current?.Dispatcher is not { } dispatcher)
            return;

        // Reached only when a dispatcher exists; otherwise _isStarted stays false and a later
        // Start tries again.
        dispatcher.StartTimer(TimeSpan.FromSeconds(_pollTimeInSeconds), OnUploadTimerTick);

        // Do not wait for the first delay to elapse. Some annotations have been
        // left in an uploading state when the app shuts down and the work is backed
        // up until the next launch.
        OnUploadTimerTick();

        _isStarted = true;
    }

    public static void Stop()
    {
        _isPaused = true;
    }

    static bool OnUploadTimerTick()
    {
        if (_isPaused)
            return true;

        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () => await TryUploadAnnotations());

        // Returning true keeps the timer repeating, paused or not.
        return true;
    }

    public static async Task TryUploadAnnotations()
    {
        // Failures, including one from the login check, are logged and swallowed, so later ticks
        // keep trying.
        try
        {
            if (ConnectivityOfflineAware.IsOffline || !await HttpAuthService.GetIsLoggedInAsync())
            {
                AppLogger.Logger.Info("Skipping annotation upload because not online or not logged in.");
                return;
            }

            AppLogger.Logger.Info("Uploading any pending annotations");
            var uploaded = await FileSystemAnnotationsService.UploadPendingAnnotationsAsync();

            if (uploaded.Any())
            {
                AppLogger.Logger.Info($"Uploaded {uploaded.Count} pending annotations");
            }
        }
        catch (Exception e)
        {
            AppLogger.Logger.Error(e);
            AppLogger.Logger.Info("Error uploading annotations");
        }
    }
}
