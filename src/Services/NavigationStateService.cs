/*
 * Stores the last visited page, a video or a document, in MAUI Preferences so it can be restored
 * later, along with a flag that marks a restore attempt as under way. Saving one kind of page
 * removes the other kind's id, so at most one id is stored next to the page value. GetLastState
 * reads the values back and parses them.
 */
using System;
using Microsoft.Maui.Storage;

namespace Eureka.Services;

/// <summary>
/// Provides helper methods to persist and restore the application navigation state.
/// </summary>
public static class NavigationStateService
{
    private const string KeyLastPage = "nav_last_page";
    private const string KeyLastVideoDbId = "nav_last_video_db_id";
    private const string KeyLastDocumentContentId = "nav_last_document_content_id";
    private const string KeyRestoreInProgress = "nav_restore_in_progress";

    private const string PageVideo = "video";
    private const string PageDocument = "document";

    /// <summary>
    /// The document id is removed so that GetLastState never returns ids for both pages at once.
    /// </summary>
    public static void SaveVideoState(long videoDbId)
    {
        Preferences.Set(KeyLastPage, PageVideo);
        Preferences.Set(KeyLastVideoDbId, videoDbId.ToString());
        Preferences.Remove(KeyLastDocumentContentId);
    }

    public static void SaveDocumentState(Guid contentId)
    {
        Preferences.Set(KeyLastPage, PageDocument);
        Preferences.Set(KeyLastDocumentContentId, contentId.ToString());
        Preferences.Remove(KeyLastVideoDbId);
    }

    public static void ClearNavigationState()
    {
        Preferences.Remove(KeyLastPage);
        Preferences.Remove(KeyLastVideoDbId);
        Preferences.Remove(KeyLastDocumentContentId);
        Preferences.Remove(KeyRestoreInProgress);
    }

    /// <summary>
    /// Set before a restore begins. If CompleteRestoreAttempt is never reached, the flag persists,
    /// and DidPreviousRestoreFail then returns true.
    /// </summary>
    public static void BeginRestoreAttempt()
    {
        Preferences.Set(KeyRestoreInProgress, true);
    }

    public static void CompleteRestoreAttempt()
    {
        Preferences.Remove(KeyRestoreInProgress);
    }

    public static bool DidPreviousRestoreFail()
    {
        return Preferences.Get(KeyRestoreInProgress, false);
    }

    /// <summary>
    /// Any missing or unparsable value comes back as null. For example, a stored video id of "abc"
    /// fails long.TryParse, so VideoDbId is null. Page is null if nothing was ever saved.
    /// </summary>
    public static (string Page, long? VideoDbId, Guid? ContentId) GetLastState()
    {
        var page = Preferences.Get(KeyLastPage, null);
        long? videoDbId = null;
        var videoValue = Preferences.Get(KeyLastVideoDbId, null);
        if (long.TryParse(videoValue, out var parsedVideo))
            videoDbId = parsedVideo;

        Guid? contentId = null;
        var documentValue = Preferences.Get(KeyLastDocumentContentId, null);
        if (Guid.TryParse(documentValue, out var parsedDocument))
            contentId = parsedDocument;

        return (page, videoDbId, contentId);
    }
}
