/*
 * Keeps per-document annotation files in the app's annotations directory in step with remote
 * storage: it downloads a document's annotations through a URL from HttpDocumentsService, uploads
 * pending changes, and serves notes to callers. One LocalAnnotations instance per content id is
 * cached, and every instance built here takes its lock from a second dictionary, so all instances
 * for one document share one lock. An upload first submits page feedback under that lock, then
 * clears the feedback locally, then PUTs the pending file under the lock again. Only after a
 * successful upload is the instance asked to complete its pending state and dropped from the
 * cache.
 */
using System.Collections.Concurrent;
using System.Net;
using Eureka.Config;
using Eureka.Models;
using Eureka.Services;
using Eureka.Utils;

namespace Eureka.Services
{
    public static class FileSystemAnnotationsService
    {
        /// <summary>
        /// Has a BaseAddress from config, so a relative URL returned by the documents service
        /// resolves against it, while an absolute one is used as-is.
        /// </summary>
        static readonly HttpClient _httpClient;
        /// <summary>
        /// Entries are replaced on download and removed when local files are cleared or a pending
        /// upload completes, so the next lookup builds a fresh instance from disk.
        /// </summary>
        static readonly ConcurrentDictionary<Guid, LocalAnnotations> _annotationsById = new();
        /// <summary>
        /// Lock objects are added but never removed, so an instance rebuilt after eviction shares
        /// its lock with any older instance a caller still holds.
        /// </summary>
        static readonly ConcurrentDictionary<Guid, AnnotationLocks> _locksById = new();

        static FileSystemAnnotationsService()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = AppConfig.BaseUrl
            };
        }

        /// <summary>
        /// Returns success with the instance when the file was written, success with null when no
        /// remote annotations exist (an empty URL or a 404), and failure on any other status or
        /// exception.
        /// </summary>
        public static async Task<Result<LocalAnnotations>> DownloadAnnotationsAsync(Guid contentId)
        {
            // Stays null on every failure branch; the return at the end turns null into a failed
            // result that carries message.
            Result<LocalAnnotations> result = null;
            string message = "";

            try
            {
#pragma warning disable IL2026
                // It's not a file that needs trimming.
                ApiResponse<string> urlResponse = await HttpDocumentsService.GetAnnotationsUrlAsync(contentId);
#pragma warning restore IL2026

                if (urlResponse.Succeeded)
                {
                    if (!string.IsNullOrWhiteSpace(urlResponse.Value))
                    {
                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // streamed into the file below rather than buffered in memory first.
                        HttpResponseMessage annotationsResponse = await _httpClient.GetAsync(
                            urlResponse.Value, HttpCompletionOption.ResponseHeadersRead);

                        if (annotationsResponse.IsSuccessStatusCode)
                        {
                            string annotationsDirectoryPath = await GetAnnotationsDirectoryPath();
                            // Passes false as the last argument, where GetLocalAnnotationsAsync
                            // defaults the matching argument to true; the lock comes from the
                            // shared dictionary so it matches any cached instance.
                            LocalAnnotations localAnnotations = new(contentId, annotationsDirectoryPath, _locksById.GetOrAdd(contentId, _ => new()), false);

                            // A leftover pending file is only logged; the download goes on and
                            // writes only FilePath.
                            if (File.Exists(localAnnotations.PendingFilePath))
                            {
                                AppLogger.Logger.Warn("Unexpected pending annotations file when downloading annotations for content {0}", contentId);
                            }

                            // File.Create truncates an existing file, so the downloaded content
                            // fully replaces the local copy.
                            await using(FileStream stream = File.Create(localAnnotations.FilePath))
                            {
                                await annotationsResponse.Content.CopyToAsync(stream);
                                await stream.FlushAsync();
                                AppLogger.Logger.Info("Downloaded annotations for document {0}", contentId);

                                // The cache is updated only after the flush, so a caller never
                                // gets this instance before its file is complete.
                                _annotationsById.AddOrUpdate(contentId, localAnnotations, (_, __) => localAnnotations);
                                result = Result.Succeeded(localAnnotations);
                            }
                        }
                        else if (annotationsResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            // Blob doesn't exist. Delete any stale annotations that might be around.
                            await ClearLocalAnnotations(contentId);

                            result = Result.Succeeded<LocalAnnotations>(null);
                        }
                        else
                        {
                            // The status code goes into the log only; the returned failure carries
                            // just this prefix after "Unable to download annotations: ".
                            message = $"Failed to download annotations: ";
                            AppLogger.Logger.Error($"{message}{annotationsResponse.StatusCode}");
                        }
                    }
                    else
                    {
                        // No URL, so the file doesn't exist. Delete any stale annotations that might be around.
                        await ClearLocalAnnotations(contentId);

                        result = Result.Succeeded<LocalAnnotations>(null);
                    }
                }
                else
                {
                    message = $"Failed to get annotations URL: ";
                    AppLogger.Logger.Error($"{message}{urlResponse.StatusCode}");
                }
            }
#pragma warning disable CA1031
            // Not interested in anything else.
            catch (Exception ex)
            {
                message = ex.Message;
                AppLogger.Logger.Error(ex);
            }
#pragma warning restore CA1031

            return result ?? Result.Failed<LocalAnnotations>($"Unable to download annotations: {message}");
        }

        /// <summary>
        /// Returns Succeeded(false) when nothing is pending, Succeeded(true) after a successful
        /// upload, and a failed result when feedback submission, the upload URL request or the PUT
        /// fails, or when anything throws.
        /// </summary>
        public static async Task<Result<bool>> UploadPendingAnnotationsAsync(Guid contentId)
        {
            try
            {
                // If this returns null, the call below throws and the outer catch turns that into
                // a failed result.
                LocalAnnotations annotations = await GetLocalAnnotationsAsync(contentId);

                if (!annotations.PendingAnnotationsExist())
                {
                    // No pending annotations to upload, so just return success.
                    return Result.Succeeded(false);
                }

                // Get feedback, if any exists, and submit it under the pending lock. The annotations go up in a
                // second locked section below, once the submitted feedback is cleared from them.
                DocumentFeedback docFeedback = await annotations.GetDocumentFeedback();
                // Set inside the locked lambda and read after it, to decide whether feedback must
                // be cleared.
                bool submittedFeedback = false;

                Result<bool> result = await annotations.WithPendingLock(async () =>
                {
                    // Notes that are empty or whitespace are dropped; with notes on pages 2 and 5
                    // where page 5 holds only spaces, one item is sent, for page 2.
                    List<DocumentFeedbackItem> docFeedbackItems = docFeedback.PageFeedback
                        .Where(note => !string.IsNullOrWhiteSpace(note.Note))
                        .Select(note => new DocumentFeedbackItem
                        {
                            ContentId = annotations.ContentId,
                            PageNumber = note.PageNumber,
                            Feedback = note.Note
                        })
                        .ToList();

                    // With no non-blank notes no request is made and submittedFeedback stays
                    // false.
                    if (docFeedbackItems.Any())
                    {
                        ApiResponse<string> feedbackResponse = await HttpDocumentsService.SubmitDocumentFeedback(docFeedbackItems);

                        if (!feedbackResponse.Succeeded)
                        {
                            // A failed result here skips the clearing step and the upload, since
                            // both depend on the outcome of this section.
                            return Result.Failed<bool>($"Failed to submit feedback: (HTTP {feedbackResponse.StatusCode}): {feedbackResponse.Message}");
                        }

                        submittedFeedback = true;
                        AppLogger.Logger.Info("Uploaded user feedback.");
                    }

                    return Result.Succeeded(true);
                });

                // Clear the feedback from local annotations as it has now been submitted. Do it outside the lock to
                // avoid a deadlock (WithPendingLock is not reentrant). It is cleared before the annotations go up,
                // so they do not carry it: the next upload from wherever they are downloaded would send it again.
                if (submittedFeedback)
                {
                    // A failure to clear is only logged; the upload still goes ahead, carrying the
                    // uncleared feedback.
                    try
                    {
                        await annotations.ClearFeedback(docFeedback.PageFeedback);
                        AppLogger.Logger.Info("Cleared feedback from local annotations");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Logger.Error(ex, "Failed to clear feedback from local annotations");
                    }
                }

                // URL fetch and upload run under the pending lock, so the pending file cannot change while it is
                // read for the upload.
                if (result.Succeeded) result = await annotations.WithPendingLock(async () =>
                {
                    // Another upload may have completed the pending file since the check above: then nothing is pending.
                    if (!annotations.PendingAnnotationsExist()) return Result.Succeeded(false);

#pragma warning disable IL2026
                    // It's not a file that needs trimming.
                    ApiResponse<string> uploadUrlResponse = await HttpDocumentsService.GetAnnotationsUploadUrlAsync(contentId);
#pragma warning restore IL2026

                    if (uploadUrlResponse.Succeeded)
                    {
                        // The stream is disposed when the lambda finishes, after the PUT has read
                        // it, and the file is held open only while the lock is held.
                        await using FileStream stream = File.OpenRead(annotations.PendingFilePath);
                        StreamContent content = new(stream);

                        // Required for Azure blob storage to accept the upload.
                        content.Headers.Add("x-ms-blob-type", "BlockBlob");

                        // The PUT uses the shared client, so the upload URL follows the same
                        // relative/absolute rule as downloads.
                        HttpResponseMessage annotationsResponse = await _httpClient.PutAsync(uploadUrlResponse.Value, content);

                        if (annotationsResponse.IsSuccessStatusCode)
                        {
                            AppLogger.Logger.Info("Uploaded annotations for document {0}", contentId);
                            return Result.Succeeded(true);
                        }
                        else
                        {
                            return Result.Failed<bool>($"Failed up upload annotations: (HTTP {annotationsResponse.StatusCode})");
                        }
                    }

                    // Reached only when the upload URL request failed.
                    return Result.Failed<bool>($"Failed to get annotations upload URL: (HTTP {uploadUrlResponse.StatusCode})");
                });

                // Also true when the inner re-check returned Succeeded(false), so completion is
                // attempted in that case too.
                if (result.Succeeded)
                {
                    // Runs after the lock is released; its own failures are logged and do not
                    // change the returned result.
                    await CompletePendingAnnotation(contentId, annotations);
                }

                return result;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
                return Result.Failed<bool>($"Unable to upload annotations: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads each document with a pending file one at a time and returns the ids whose upload
        /// result succeeded, including results whose value is false because another upload had
        /// already completed the pending file.
        /// </summary>
        public static async Task<List<Guid>> UploadPendingAnnotationsAsync()
        {
            List<Guid> uploadedContentIds = new();

            try
            {
                List<(LocalAnnotations Annotation, string Message)> failures = new();
                List<LocalAnnotations> localAnnotations = await GetLocalAnnotationsAsync();

                // The pending check is made before each upload; UploadPendingAnnotationsAsync
                // checks again under its lock.
                foreach (LocalAnnotations annotation in localAnnotations.Where(a => a.PendingAnnotationsExist()))
                {
                    Result<bool> uploadResult = await UploadPendingAnnotationsAsync(annotation.ContentId);

                    if (uploadResult.Succeeded)
                    {
                        uploadedContentIds.Add(annotation.ContentId);
                    }
                    else
                    {
                        failures.Add((annotation, uploadResult.Message));
                    }
                }

                if (failures.Any())
                {
                    // All failures are logged as one entry; an exception from listing or uploading
                    // ends the loop, and the ids collected so far are still returned.
                    AppLogger.Logger.Error("Failed to upload {0}", failures);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex);
            }

            return uploadedContentIds;
        }

        /// <summary>
        /// Lists every file in the annotations directory; files that TryCreateForFile rejects are
        /// skipped, and an error yields an empty list.
        /// </summary>
        public static async Task<List<LocalAnnotations>> GetLocalAnnotationsAsync()
        {
            try
            {
                string dirPath = await GetAnnotationsDirectoryPath();

                return Directory.GetFiles(dirPath).Select(path =>
                    {
                        // The lock factory hands TryCreateForFile the shared lock for whatever
                        // content id it parses from the path.
                        if (!LocalAnnotations.TryCreateForFile(path, id => _locksById.GetOrAdd(id, _ => new()), out LocalAnnotations annotations))
                        {
                            return default;
                        }

                        // If an instance is already cached, it is returned and the one just built
                        // is discarded, so callers share state with earlier lookups.
                        return _annotationsById.GetOrAdd(annotations.ContentId, annotations);
                    })
                    .Where(annotations => annotations != null)
                    // The base and the pending file of a document give the same cached instance.
                    .Distinct()
                    .ToList();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to load local annotations");
                return new List<LocalAnnotations>();
            }
        }

        /// <summary>
        /// initFromPending matters only when a new instance is built; a cached instance is returned
        /// whatever the flag is.
        /// </summary>
        public static async Task<LocalAnnotations> GetLocalAnnotationsAsync(Guid contentId, bool initFromPending = true)
        {
            try
            {
                string dirPath = await GetAnnotationsDirectoryPath();
                // ConcurrentDictionary may run the factory more than once under contention, but
                // only one instance is stored and returned to all callers.
                return _annotationsById.GetOrAdd(contentId, _ => new LocalAnnotations(contentId, dirPath, _locksById.GetOrAdd(contentId, _ => new()), initFromPending));
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to get LocalAnnotations for contentId: {0}", contentId);
                // Callers below dereference the result inside their own try blocks, so a null here
                // ends up as their fallback value.
                return null;
            }
        }

        public static async Task<DocumentNotes> GetDocumentNotes(Guid contentId)
        {
            try
            {
                LocalAnnotations localAnnotations = await GetLocalAnnotationsAsync(contentId);
                // A null instance throws here and the catch returns an empty DocumentNotes.
                return await localAnnotations.GetDocumentNotes();
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to get DocumentNotes for contentId: {0}", contentId);
                return new DocumentNotes();
            }
        }

        public static async Task<bool> HasNotesForPage(Guid contentId, int pageNumber)
        {
            try
            {
                LocalAnnotations localAnnotations = await GetLocalAnnotationsAsync(contentId);
                return await localAnnotations.HasNotesForPage(pageNumber);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Warn(ex, "Failed to check notes for contentId: {0}, page: {1}", contentId, pageNumber);
                return false;
            }
        }

        public static async Task SavePageNotesAsync(Guid contentId, List<PageNote> notes)
        {
            try
            {
                LocalAnnotations localAnnotations = await GetLocalAnnotationsAsync(contentId);
                await localAnnotations.SavePageNotesAsync(notes);
                // Raised only after the save completes without throwing, with a null sender
                // because the service is static.
                PageNotesSaved?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to save page notes for contentId: {0}", contentId);
                // The new exception carries only the inner message, not the original exception or
                // its stack.
                throw new Exception($"Failed to save page notes: {ex.Message}");
            }
        }

        public static event EventHandler PageNotesSaved;

        /// <summary>
        /// Used by download when no remote annotations exist; only the main file is deleted, not a
        /// pending file, and eviction makes the next lookup rebuild the instance from disk.
        /// </summary>
        static async Task ClearLocalAnnotations(Guid contentId)
        {
            LocalAnnotations localAnnotations = await GetLocalAnnotationsAsync(contentId);

            if (localAnnotations.AnnotationsExist())
            {
                File.Delete(localAnnotations.FilePath);
            }

            _annotationsById.TryRemove(contentId, out _);
        }

        // Marks the main annotations file as synced and cleans up any pending files if necessary.
        static async Task CompletePendingAnnotation(Guid contentId, LocalAnnotations annotations)
        {
            try
            {
                // The instance is evicted only when this reports true; otherwise the cached
                // instance stays in use.
                bool completed = await annotations.TryCompletePendingAnnotation();

                if (completed)
                {
                    _annotationsById.TryRemove(contentId, out _);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Warn(ex, "Failed to complete pending annotation for contentId: {0}", contentId);
            }
        }

        /// <summary>
        /// Passes ensureFolder through to the platform service; if that call throws, the error is
        /// logged and null is returned.
        /// </summary>
        public static Task<string> GetAnnotationsDirectoryPath(bool ensureFolder = true)
        {
            try
            {
                return FilesystemPlatformService.GetAppDirectoryPath(AppDirectory.Annotations, ensureFolder);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to get annotations directory path.");
                return null;
            }
        }
    }
}
