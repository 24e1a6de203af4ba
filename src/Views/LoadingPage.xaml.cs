/*
 * Decides where the app opens at startup. Logged-out users go to Login. Otherwise it tries to
 * reopen the last video or document saved by NavigationStateService, and goes to Documents if that
 * fails. Each restore helper checks the item still exists locally and clears the saved state if it
 * does not. It marks the attempt before navigating, so a restore that never completes is skipped
 * on the next launch.
 */
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.Views;

public partial class LoadingPage : ContentPage
{
    /// <summary>
    /// Keeps startup navigation from running again when OnAppearing fires a second time. It is
    /// reset only when navigation throws, so a later appearance can retry.
    /// </summary>
    private bool _hasNavigated;

    public LoadingPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (_hasNavigated) return;
        _hasNavigated = true;

        // The async navigation runs as a dispatched callback instead of being awaited inside
        // OnAppearing.
        Application.Current?.Dispatcher.Dispatch(async () =>
        {
            try
            {
                if (!await HttpAuthService.GetIsLoggedInAsync())
                {
                    await Shell.Current.GoToAsync("//Login");
                    return;
                }

                // Attempt to restore last open video or document; falls back to Documents.
                if (!await TryRestoreNavigationStateAsync())
                    await Shell.Current.GoToAsync("//Documents");
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
                _hasNavigated = false;
            }
        });
    }

    /// <summary>
    /// Returns true only after it has navigated to a restored item; false tells the caller to go to
    /// Documents. An exception clears the saved state so the same failure is not repeated on the
    /// next start.
    /// </summary>
    private static async Task<bool> TryRestoreNavigationStateAsync()
    {
        try
        {
            // If the previous restore attempt didn't complete (crash loop),
            // clear state and send the user to Documents rather than trapping them in a loop.
            if (NavigationStateService.DidPreviousRestoreFail())
            {
                AppLogger.Logger.Warn("[NavigationRestore] Previous restore did not complete — skipping restore and clearing state.");
                NavigationStateService.ClearNavigationState();
                return false;
            }

            // A null type means nothing was saved. An unknown type, or a type whose matching id is
            // missing, reaches the final false without clearing state.
            var (type, videoDbId, contentId) = NavigationStateService.GetLastState();

            if (type == null)
                return false;

            if (type == "video" && videoDbId.HasValue)
                return await TryRestoreVideoAsync(videoDbId.Value);

            if (type == "document" && contentId.HasValue)
                return await TryRestoreDocumentAsync(contentId.Value);
        }
        catch (Exception ex)
        {
            AppLogger.Logger.Error(ex, "[NavigationRestore] Restore failed, falling back to Documents.");
            NavigationStateService.ClearNavigationState();
            return false;
        }

        return false;
    }

    private static async Task<bool> TryRestoreVideoAsync(long videoDbId)
    {
        var drmVideo = await SecureStorageLocalVideoIndex.GetVideoAsync(videoDbId);

        if (drmVideo == null)
        {
            AppLogger.Logger.Info("[NavigationRestore] Video {0} no longer in local index — clearing state.", videoDbId);
            NavigationStateService.ClearNavigationState();
            return false;
        }

        // An indexed video with an empty download variant counts as not downloaded, so there is
        // nothing to play.
        if (string.IsNullOrWhiteSpace(drmVideo.DownloadVariant))
        {
            AppLogger.Logger.Info("[NavigationRestore] Video {0} is no longer downloaded — clearing state.", videoDbId);
            NavigationStateService.ClearNavigationState();
            return false;
        }

        AppLogger.Logger.Info("[NavigationRestore] Restoring to video {0}.", videoDbId);
        // This is set before navigating. If the app dies before the attempt is marked finished,
        // DidPreviousRestoreFail skips the restore on the next launch.
        NavigationStateService.BeginRestoreAttempt();

        // Land on Videos tab first so Back from the player returns there rather than Login.
        await Shell.Current.GoToAsync("//Videos");
        // The selected video is passed through this shared property, not route parameters, and
        // must be set before the push.
        AppShellDataService.CurrentVideo = new VideoViewModel { DrmVideo = drmVideo };
        await Shell.Current.GoToAsync("VideoPlayerPage");
        return true;
    }

    private static async Task<bool> TryRestoreDocumentAsync(Guid contentId)
    {
        var drmDocument = await SecureStorageLocalDocumentIndex.GetDocumentAsync(contentId);

        if (drmDocument == null)
        {
            AppLogger.Logger.Info("[NavigationRestore] Document {0} no longer in local index — clearing state.", contentId);
            NavigationStateService.ClearNavigationState();
            return false;
        }

        AppLogger.Logger.Info("[NavigationRestore] Restoring to document {0}.", contentId);
        NavigationStateService.BeginRestoreAttempt();

        // Land on Documents tab first so Back from the viewer returns there rather than Login.
        await Shell.Current.GoToAsync("//Documents");
        // An indexed document may have no local file. A null result gives an empty path and
        // IsDownloadRequested false.
        var localDoc = await FilesystemLocalDocumentService.GetLocalDocumentAsync(contentId);
        AppShellDataService.CurrentDocument = new Eureka.ViewModels.DocumentViewModel
        {
            DrmDocument = drmDocument,
            ContentId = drmDocument.ContentId,
            LocalDocumentPath = localDoc?.FilePath ?? string.Empty,
            IsDownloadRequested = localDoc != null
        };
        await Shell.Current.GoToAsync("Viewer");
        return true;
    }
}
