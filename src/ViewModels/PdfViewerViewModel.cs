/*
 * Holds the state for viewing one DrmDocument in the PDF viewer. Setting DrmDocument fills the
 * title, key and content id and restores the last viewed page. EnsureDocumentDownloadedAsync then
 * finds an unexpired local copy or downloads one and sets PdfUri. LoadAnnotationsAsync syncs and
 * reads the annotation XFDF, bookmarks JSON and page-notes XFDF into properties before marking the
 * PDF loadable. Both of those dereference DrmDocument, so it has to be set first. Edits coming
 * back from the viewer are written through OnDocumentEdited, and an edit can be held in
 * PendingDocumentEdit and raised later with FlushDocumentEdited.
 */
#nullable enable
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.ViewModels
{
    public class PdfViewerViewModel : BaseViewModel
    {
        public DocumentViewModel? SourceDocumentViewModel { get; set; }

        /// <summary>
        /// Set by callers; FlushDocumentEdited raises DocumentEdited with it when it is not null.
        /// </summary>
        public DocumentEditedEventArgs? PendingDocumentEdit;


        /// <summary>
        /// Bundles the three strings that one sync-and-load produces, so they succeed or fail
        /// together as a single Result.
        /// </summary>
        private class LoadedAnnotations
        {
            public string BookmarksJson { get; set; }
            public string AnnotationXfdf { get; set; }
            public string PageNotesXfdf { get; set; }
        }
        public bool IsOffline => ConnectivityOfflineAware.IsOffline;

        private DrmDocument? _drmDocument;

        public string PdfAnnotationsXfdf { get; set; }
        public string PageNotesXfdf { get; set; }
        public string PdfTitle { get; set; }
        public Guid PdfKey { get; set; }
        public Guid PdfContentId { get; set; }
        public string PdfBookmarksJson { get; set; }
        public string StartJs { get; set; }
        /// <summary>
        /// LoadAnnotationsAsync sets this to true whether or not the annotations loaded, so the
        /// viewer still opens without them.
        /// </summary>
        public bool IsPdfLoadable { get; set; }

        public int InitialPage { get; set; }

        public Uri? PdfUri { get; set; }

        /// <summary>
        /// Non-null only while a download runs; cancelling it, or the token the caller passed,
        /// stops that download.
        /// </summary>
        public CancellationTokenSource? DownloadCancellationTokenSource { get; private set; }

        public DrmDocument? DrmDocument 
        { 
            get => _drmDocument;
            // OnDrmDocumentChanged is handed to SetProperty so the derived title, key, id and
            // starting page follow the new document.
            set => SetProperty(ref _drmDocument, value, onChanged:OnDrmDocumentChanged);
        }

        public async Task OnDocumentEdited(DocumentEditedEventArgs documentEditEventArg)
        {
            // The service's instance for the document, which the page notes and the feedback save
            // through as well: one kept from loading would write back its own copy of the file,
            // without their changes, once the service has replaced it (after a sync).
            var annotations = await FileSystemAnnotationsService.GetLocalAnnotationsAsync(documentEditEventArg.ContentId);

            // EditType is a flag set and the two checks are independent, so an edit carrying both
            // annotation and bookmark changes saves both.
            if((documentEditEventArg.EditType & DocumentEditType.AnnotationsChanged) > 0)
            {
                var exporter = documentEditEventArg.CreateXfdfExporter();
                AppLogger.Logger.Info("Saving annotations for edit {0} in document {1}", documentEditEventArg.EditType, documentEditEventArg.ContentId);
                await annotations.SaveXfdfAnnotations(exporter);
            }

            if((documentEditEventArg.EditType & DocumentEditType.BookmarksChanged) > 0)
            {
                var exporter = documentEditEventArg.CreateBookmarkExporter();
                AppLogger.Logger.Info("Saving bookmarks for edit {0} in document {1}", documentEditEventArg.EditType, documentEditEventArg.ContentId);
                await annotations.SavePdfBookmarks(exporter);
            }
        }

        public async Task ShowDocumentLoadError(string reason = "")
        {
            await Shell.Current.DisplayAlert(
                title: "Document Loading Error",
                message: $"Unable to open document '{PdfTitle}.'\n\n{reason} \n\nIf problem persists contact support@norviza.com",
                cancel: "OK");
        }

        /// <summary>
        /// Event raised when the view model wants to launch the modal dialog for viewing/editing
        /// page notes. This is already parameterized so no need to pass explicit args for now.
        /// </summary>
        public event EventHandler<PageNotesEditingEventArgs>? PageNotesEditing;
        public event EventHandler<DocumentEditedEventArgs>? DocumentEdited;

        public Task<DocumentNotes> GetDocumentNotes(Guid contentId)
        {
            return FileSystemAnnotationsService.GetDocumentNotes(contentId);
        }

        public async Task<Result<LocalDocument>> EnsureDocumentDownloadedAsync(
                IProgress<double>? progress = null,
                CancellationToken cancellationToken = default)
        {
            var localDoc = await FilesystemLocalDocumentService.GetLocalDocumentAsync(DrmDocument!.ContentId);
            // An unexpired local copy is reused and sets PdfUri without starting any download.
            if (localDoc != null && !FilesystemLocalDocumentService.IsExpired(localDoc))
            {
                AppLogger.Logger.Info("Using already downloaded document {0}", localDoc.Document.ContentId);
                PdfUri = new Uri(localDoc.FilePath);
                return Result.Succeeded(localDoc);
            }

            // Create linked token source so callers can cancel even if UI leaves
            this.DownloadCancellationTokenSource?.Dispose();
            this.DownloadCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                AppLogger.Logger.Info("Document not found or expired. Downloading document {0}", DrmDocument.ContentId);

                // A download failure comes back as a failed Result and is returned unchanged; only
                // a success sets PdfUri.
                var downloadResult = await FilesystemLocalDocumentService.DownloadDocumentAsync(
                    DrmDocument!, false, this.DownloadCancellationTokenSource.Token, progress);

                if (downloadResult.Succeeded)
                {
                    PdfUri = new Uri(downloadResult.Value.FilePath);
                }

                return downloadResult;
            }
            finally
            {
                // Disposed and cleared on every exit, whether the download succeeded, failed or
                // threw, so the property is null again afterwards.
                this.DownloadCancellationTokenSource?.Dispose();
                this.DownloadCancellationTokenSource = null;
            }
        }

        private void OnDrmDocumentChanged()
        {
            this.Title = DrmDocument!.Title;
            this.PdfKey = DrmDocument.Key;
            this.PdfContentId = DrmDocument.ContentId;
            this.PdfTitle = DrmDocument.Title;
            // Reads the page stored under the document's preference key, "<content
            // id>-LastPageNumber", and falls back to page 1 when none has been stored.
            this.InitialPage = Microsoft.Maui.Storage.Preferences.Get(GetLastPageViewedNumberKey(this.PdfContentId), 1);
        }

        /// <summary>
        /// Tries to load annotation data locally then syncs changes with the backend
        /// to ensure everything is up to date. However, it uses firewall-tolerant sync:
        /// the network round-trips (upload → conflict retry → download) are capped at
        /// <see cref="Constants.AnnotationSyncTimeoutSeconds"/>. If any HTTP request inside
        /// the sync stalls (e.g. a firewall silently dropping the request, where HttpClient
        /// would otherwise wait out its full timeout), the viewer still opens — annotated
        /// with the local data — while the sync keeps running in the background. Any
        /// unsynced edits stay queued and are retried later.
        /// </summary>
        public async Task LoadAnnotationsAsync()
        {
            Guid contentId = this.DrmDocument!.ContentId;
            Task<Result<LoadedAnnotations>> syncTask = LoadLocalAnnotations(contentId, IsOffline);
            // Both tasks start together; WhenAny below returns whichever finishes first.
            Task timeout = Task.Delay(TimeSpan.FromSeconds(Constants.AnnotationSyncTimeoutSeconds));

            Result<LoadedAnnotations> syncResult;
            if(await Task.WhenAny(syncTask, timeout) == syncTask)
            {
                syncResult = await syncTask;
            }
            else
            {
                AppLogger.Logger.Warn(
                    "[Annotations] Sync for document {0} exceeded {1}s. Opening with the annotations already on this device; the sync continues in the background and unsynced edits remain queued.",
                    contentId, Constants.AnnotationSyncTimeoutSeconds);
                // A second load runs alongside the first, forced offline so that it returns the
                // annotations already on the device; a failure here is handled the same way as a
                // failed sync.
                syncResult = await LoadLocalAnnotations(contentId, isOffline: true);
            }

            // On failure the three properties keep their earlier values and the user is shown the
            // reason.
            if(syncResult.Succeeded)
            {
                this.PdfAnnotationsXfdf = syncResult.Value.AnnotationXfdf;
                this.PdfBookmarksJson = syncResult.Value.BookmarksJson;
                this.PageNotesXfdf = syncResult.Value.PageNotesXfdf;
            }
            else
            {
                AppLogger.Logger.Error("Annotations failed to load, displaying alert: {0}", syncResult.Message);
                await Shell.Current.DisplayAlert("Annotations Not Loaded", syncResult.Message, "OK");
            }

            this.IsPdfLoadable = true;
        }

        /// <summary>
        /// Runs the sync first and then reads the three payloads from the synced annotations; every
        /// exception becomes a failed Result, so callers never see a throw from here.
        /// </summary>
        private async Task<Result<LoadedAnnotations>> LoadLocalAnnotations(Guid contentId, bool isOffline)
        {
            try
            {
                var syncResult = await AnnotationsViewModelHelper.SyncAnnotations(contentId, isOffline);
                if(!syncResult.Succeeded)
                    return Result.Failed<LoadedAnnotations>(syncResult.Message);

                var annotations = syncResult.Value;

                // All three reads run in turn before any result is checked, so when several fail
                // the message reported is the first in the order annotations, bookmarks, page
                // notes.
                var annotationXfdfResult = await GetAnnotationsXfdf(annotations);
                var bookmarksResult = await GetBookmarksJson(annotations);
                var pageNotesXfdfResult = await GetPageNotesXfdf(annotations);

                if(!annotationXfdfResult.Succeeded)
                    return Result.Failed<LoadedAnnotations>(annotationXfdfResult.Message);
                if(!bookmarksResult.Succeeded)
                    return Result.Failed<LoadedAnnotations>(bookmarksResult.Message);
                if(!pageNotesXfdfResult.Succeeded)
                    return Result.Failed<LoadedAnnotations>(pageNotesXfdfResult.Message);

                return Result.Succeeded(new LoadedAnnotations
                {
                    AnnotationXfdf = annotationXfdfResult.Value,
                    BookmarksJson = bookmarksResult.Value,
                    PageNotesXfdf = pageNotesXfdfResult.Value
                });
            }
            catch(Exception ex)
            {
                return Result.Failed<LoadedAnnotations>("Failed to load local annotations:\n" + ex.Message);
            }
        }

        private async Task<Result<string>> GetAnnotationsXfdf(LocalAnnotations annotations)
        {
            try
            {
                var xfdf = await annotations.GetAnnotationXfdf();
                // A missing annotation XFDF is not an error; it loads as an empty string.
                if(xfdf == null)
                    return Result.Succeeded<string>(string.Empty);
                return Result.Succeeded(xfdf);
            }
            catch(System.Xml.XmlException xmlEx)
            {
                return Result.Failed<string>("Your saved annotations could not be loaded because the file is corrupted. You can still add new annotations, but old ones may be lost.\n\nReason: " + xmlEx.Message);
            }
            catch(Exception ex)
            {
                return Result.Failed<string>("Unable to load annotations. You can still add new annotations, but previous work may be lost.\n\nReason: " + ex.Message);
            }
        }

        private async Task<Result<string>> GetPageNotesXfdf(LocalAnnotations annotations)
        {
            try
            {
                var xfdf = await annotations.GetPageNotesXfdf();
                return Result.Succeeded(xfdf);
            }
            catch(Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to load pagenotes XFDF for {0}", annotations.ContentId);
                return Result.Failed<string>("Unable to load Page Notes for this document. You can add new Page Notes but risk losing previous work if you do so. \n\nReason: " + ex.Message);
            }
        }

        private async Task<Result<string>> GetBookmarksJson(LocalAnnotations annotations)
        {
            try
            {
                var json = await annotations.GetBookmarkJson();
                return Result.Succeeded(json);
            }
            catch(Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to load bookmarks for {0}", annotations.ContentId);
                return Result.Failed<string>("Unable to bookmarks for this document. \n\nReason: " + ex.Message);
            }
        }

        /// <summary>
        /// OnDrmDocumentChanged reads the starting page under this key, so anything that stores the
        /// last viewed page has to use the same key for it to be restored.
        /// </summary>
        public string GetLastPageViewedNumberKey(Guid contentId) => $"{contentId}-LastPageNumber";

        public void FlushDocumentEdited()
        {
            // Raises the event only when an edit is pending and only if there are subscribers.
            if(PendingDocumentEdit != null)
            {
                this.DocumentEdited?.Invoke(this, PendingDocumentEdit);
            }
        }
    }
}
