/*
 * Polls on the app dispatcher and checks whether the currently selected document or video may
 * still be shown, sending the Shell to the ValidateLicense route when it may not. Offline, every
 * tick compares the stored expiration with the current UTC time. Online, a check runs only once
 * the counted poll time reaches the trigger interval and the user is logged in; it then confirms
 * the content still appears in the server's list. SetCurrentDocument and SetCurrentVideo set the
 * static state the checks read, and a selected document takes precedence over a video. Start must
 * be called for anything to run, while Stop and any navigation only pause the timer until the next
 * Start.
 */
using Eureka.Models;
using Eureka.Utils;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;

namespace Eureka.Services;

internal static class TimerValidateLicenseService
{
    /// <summary>
    /// Interval of the dispatcher timer; a value of zero or less turns the service off, because
    /// Start returns before any timer is created.
    /// </summary>
    private static readonly int _pollTimeInSeconds;
    /// <summary>
    /// Interval between online server checks, counted down in steps of the poll time.
    /// </summary>
    private static readonly int _triggerTimeInSeconds;

    /// <summary>
    /// This gets reset after the next trigger and hits the trigger value, which is backed by the Constants value ValidateLicenseTriggerTimerValue.
    /// </summary>
    private static int _currentTriggerTimeInSeconds;

    /// <summary>
    /// Keeps Start from creating a second dispatcher timer; it is never cleared, so after the first
    /// start, Start only unpauses.
    /// </summary>
    private static bool _isStarted;
    private static bool _isPaused;

    /// <summary>
    /// Set together with _currentDrmDocument; whenever it is non-null, the document checks are
    /// chosen even if a video is also set.
    /// </summary>
    private static Guid? _currentContentId;
    private static DrmDocument? _currentDrmDocument;
    private static DrmVideo? _currentDrmVideo;

    static TimerValidateLicenseService()
    {
        _pollTimeInSeconds = Constants.ValidateLicensePollTimerValue;

        _triggerTimeInSeconds = Constants.ValidateLicenseTriggerTimerValue;
    }

    public static void Start()
    {
        if (_pollTimeInSeconds <= 0)
        {
            return;
        }

        // Clearing the pause before the started check lets Start resume a timer that Stop or a
        // navigation paused.
        _isPaused = false;

        if (_isStarted)
        {
            return;
        }

        AppLogger.Logger.Debug("Validate License Service Started: Trigger every {0} seconds.", _triggerTimeInSeconds);

        // The countdown is filled only on the first start; resuming keeps whatever remains of it.
        _currentTriggerTimeInSeconds = _triggerTimeInSeconds;

        Func<bool> timerTick = CreateTimerTick();

        var currentApp = Application.Current;
        // A dispatcher timer keeps repeating while its callback returns true.
        currentApp?.Dispatcher.StartTimer(TimeSpan.FromSeconds(_pollTimeInSeconds), timerTick);

        _isStarted = true;
    }

    public static void Stop()
    {
        _isPaused = true;
    }

    public static void SetCurrentDocument(DrmDocument? doc)
    {
        _currentDrmDocument = doc;
        _currentContentId = doc?.ContentId;
        AppLogger.Logger.Info("Current Document: " + (_currentContentId?.ToString() ?? "null"));
    }

    public static void SetCurrentVideo(DrmVideo? video)
    {
        _currentDrmVideo = video;
        AppLogger.Logger.Info("Current Video: " + (video?.Title ?? "null"));
    }

    private static Func<bool> CreateTimerTick()
    {
        return () =>
        {
            // A paused tick still returns true, so the timer survives and work resumes as soon as
            // the pause is cleared.
            if (_isPaused)
            {
                return true;
            }

            // The check runs on the thread pool so the dispatcher tick returns at once; ticks do
            // not wait for an earlier check to finish.
            Task.Run(async () =>
            {
                // The offline branch ignores the trigger countdown, so it runs on every poll
                // interval.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    await HandleOfflineCheckAsync();
                    return;
                }

                await HandleOnlineCheckAsync();
            });

            return true;
        };
    }

    private static async Task HandleOfflineCheckAsync()
    {
        AppLogger.Logger.Debug("Offline. Checking if current content license has expired...");

        if (_currentContentId is not null)
        {
            await CheckOfflineDocumentAsync();
        }
        else if (_currentDrmVideo is not null)
        {
            await CheckOfflineVideoAsync();
        }
        else
        {
            AppLogger.Logger.Debug("No content selected while offline.");
        }
    }

    private static async Task CheckOfflineDocumentAsync()
    {
        // Non-null here because HandleOfflineCheckAsync calls this only when a content id is set.
        var local = await FilesystemLocalDocumentService.GetLocalDocumentAsync(_currentContentId!.Value);

        if (local is null)
        {
            AppLogger.Logger.Warn($"No local document found for content ID {_currentContentId}");

            // Without a connection and without a local document, fall back to the
            // DRM document's expiration and navigate to ValidateLicense if it has expired
            if (_currentDrmDocument is not null)
            {
                // The expiration is compared against the current UTC time.
                if (_currentDrmDocument.Expiration < DateTime.UtcNow)
                {
                    AppLogger.Logger.Warn($"DRM document {_currentDrmDocument.ContentId} has expired at {_currentDrmDocument.Expiration}");
                    await NavigateToValidateLicenseAsync();
                }
            }

            return;
        }

        if (FilesystemLocalDocumentService.IsExpired(local))
        {
            AppLogger.Logger.Warn($"Local document {_currentContentId} has expired at {local.Document.Expiration}");
            await NavigateToValidateLicenseAsync();
            return;
        }

        AppLogger.Logger.Debug($"Local document {_currentContentId} is still valid.");
    }

    private static async Task CheckOfflineVideoAsync()
    {
        var stored = await SecureStorageLocalVideoIndex.GetVideoAsync(_currentDrmVideo!.VideoDbId);
        // An entry in the stored video index takes precedence; the in-memory video's expiration is
        // used only when no entry is found.
        var expiration = stored?.Expiration ?? _currentDrmVideo.Expiration;

        if (expiration < DateTime.UtcNow)
        {
            AppLogger.Logger.Warn($"Video {_currentDrmVideo.VideoDbId} ('{_currentDrmVideo.Title}') " +
                $"has expired at {expiration.ToLocalTime()}");
            await NavigateToValidateLicenseAsync();
            return;
        }

        AppLogger.Logger.Debug($"Video {_currentDrmVideo.VideoDbId} is still valid until {expiration.ToLocalTime()}.");
    }

    private static async Task HandleOnlineCheckAsync()
    {
        if (_currentContentId is null && _currentDrmVideo is null)
        {
            AppLogger.Logger.Debug("No content currently selected. No need to run license validation check.");
            return;
        }

        // Example with a poll time of 10 and a trigger of 60: the countdown goes 50, 40, 30, 20,
        // 10, 0, so the sixth online tick with content selected runs the check. Ticks with nothing
        // selected do not count down.
        _currentTriggerTimeInSeconds -= _pollTimeInSeconds;

        if (_currentTriggerTimeInSeconds > 0)
        {
            return;
        }

        // The countdown is reset before the login test, so a logged-out user also waits a full
        // trigger interval before the next attempt.
        _currentTriggerTimeInSeconds = _triggerTimeInSeconds;

        if (!await HttpAuthService.GetIsLoggedInAsync())
        {
            AppLogger.Logger.Debug("User is not logged in. Ignore license check.");
            return;
        }

        AppLogger.Logger.Info("Initiating License Check");

        // Errors from the server calls are logged and the timer carries on; the next attempt comes
        // after another full trigger interval.
        try
        {
            if (_currentContentId is not null)
            {
                await ValidateDocumentOnlineAsync();
            }
            else if (_currentDrmVideo is not null)
            {
                await ValidateVideoOnlineAsync();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "Error with License timer");
        }
    }

    private static async Task ValidateDocumentOnlineAsync()
    {
        var docsResult = await HttpDocumentsService.GetDocumentsAsync();

        // A null result, value or content list is treated the same as the document being absent,
        // and leads to navigation.
        if (docsResult?.Value?.Content is not null && docsResult.Value.Content.Any(doc => doc.ContentId == _currentContentId))
        {
            return;
        }

        AppLogger.Logger.Warn($"Document {_currentContentId} no longer found in server response. Navigating to ValidateLicense.");
        await NavigateToValidateLicenseAsync();
    }

    private static async Task ValidateVideoOnlineAsync()
    {
        var videosResult = await HttpVideosService.GetVideosAsync();

        // Videos are matched by VideoDbId; a null result or list leads to navigation, as it does
        // for documents.
        if (videosResult?.Value?.Videos is not null && videosResult.Value.Videos.Any(v => v.VideoDbId == _currentDrmVideo!.VideoDbId))
        {
            return;
        }

        AppLogger.Logger.Warn($"Video {_currentDrmVideo!.VideoDbId} no longer found in server response. Navigating to ValidateLicense.");
        await NavigateToValidateLicenseAsync();
    }

    private static async Task NavigateToValidateLicenseAsync()
    {
        // Pausing first keeps later ticks from navigating again; checks resume only after Start is
        // called.
        _isPaused = true;

        // Shell navigation runs on the main thread, and its failures are logged instead of
        // reaching the background task.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                await Shell.Current.GoToAsync("ValidateLicense");
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to navigate to ValidateLicense");
            }
        });
    }
}
