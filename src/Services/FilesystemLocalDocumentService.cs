/*
 * Downloads DRM documents as PDF files into a per-user folder and keeps those files in step with
 * the secure-storage index. DownloadDocumentAsync fetches a download link, streams the body into a
 * GUID-named temp file beside the target, moves it onto `{contentId}.pdf` and, when asked, records
 * the document in the index. GetLocalDocumentsAsync reconciles the folder against the index in
 * both directions, then deletes expired documents through DeleteLocalDocumentAsync.
 * UpdateLocalDocumentsAsync runs that reconciliation first, then refreshes index entries from a
 * server list. Every path comes from GetDocumentPath, which resolves the folder through
 * FilesystemPlatformService, so every path lookup needs a user token.
 */
using Eureka.Models;
using Eureka.Utils;
using System.IO;
using System.Net;

namespace Eureka.Services
{
    public static class FilesystemLocalDocumentService
    {
        /// <summary>
        /// Attempts are counted only in the catch block, so the method gives up after the third
        /// caught exception, not after three failed HTTP statuses.
        /// </summary>
        private const int MaxDownloadRetries = 3;

        /// <summary>
        /// The limit applies to each single read, not to the whole download: a body that delivers a
        /// chunk every 29 seconds never times out.
        /// </summary>
        private const int StreamReadStallTimeoutSeconds = 30;

        /// <summary>
        /// Used both as the FileStream's internal buffer and as the size of each read from the
        /// response.
        /// </summary>
        private const int StreamCopyBufferSize = 8192;

        /// <summary>
        /// One shared client for all downloads. A relative link is resolved against BaseAddress,
        /// and an absolute link is used as it is.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            BaseAddress = Config.AppConfig.BaseUrl
        };

        /// <summary>
        /// Makes up to MaxDownloadRetries attempts. Only exceptions use up an attempt. A
        /// non-success status from the link call or the file request is returned at once without a
        /// retry. A 410 from either call is returned as "Document is no longer available.". A
        /// cancel is returned at once with WasCanceled set. When persist is false, the file is
        /// written but the index is not touched.
        /// </summary>
        public static async Task<Result<LocalDocument>> DownloadDocumentAsync(DrmDocument doc, bool persist = true, CancellationToken cancellationToken = default(CancellationToken), IProgress<double> progress = null)
        {
            // Stays null until a temp file is about to be written, so cleanup before that point
            // does nothing. The value survives across loop iterations.
            string tempPath = null;
            string finalPath = null;
            int attempts = 0;

            while (attempts < MaxDownloadRetries)
            {
                try
                {
                    // Only the content id is passed here and no cancellation token, so a cancel is
                    // first observed at the file request below.
                    ApiResponse<string> linkResponse = await HttpDocumentsService.GetDocumentUrlAsync(doc.ContentId);
                    if (!linkResponse.Succeeded)
                    {
                        if (linkResponse.StatusCode == HttpStatusCode.Gone)
                        {
                            return new Result<LocalDocument>(false, null, "Document is no longer available.") { StatusCode = HttpStatusCode.Gone };
                        }

                        CleanupPartialDownload(ref tempPath);
                        return new Result<LocalDocument>(false, null, linkResponse.Message) { StatusCode = linkResponse.StatusCode };
                    }

                    // The request below uses ResponseHeadersRead, so it completes once the headers
                    // arrive and the body is streamed by the read loop instead of being buffered
                    // in memory.
                    string link = linkResponse.Value;
                    using HttpResponseMessage response = await _httpClient.GetAsync(
                        link,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken);

                    // A non-success file response ends the method with no retry. Its body text
                    // becomes the failure message, except for 410.
                    if (!response.IsSuccessStatusCode)
                    {
                        CleanupPartialDownload(ref tempPath);

                        if (response.StatusCode == HttpStatusCode.Gone)
                        {
                            return new Result<LocalDocument>(false, null, "Document is no longer available.") { StatusCode = HttpStatusCode.Gone };
                        }

                        return new Result<LocalDocument>(false, null, await response.Content.ReadAsStringAsync(cancellationToken))
                        {
                            StatusCode = response.StatusCode
                        };
                    }

                    // The folder lookup happens only after a successful response, so the docs
                    // folder is created only when there is something to write. The GUID keeps two
                    // downloads of the same document from sharing one temp file.
                    finalPath = await GetDocumentPath(doc.ContentId);
                    tempPath = $"{finalPath}.{Guid.NewGuid()}.tmp";

                    using Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    using FileStream fileStream = new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        StreamCopyBufferSize,
                        useAsync: true);

                    var buffer = new byte[StreamCopyBufferSize];
                    TimeSpan stallTimeout = TimeSpan.FromSeconds(StreamReadStallTimeoutSeconds);
                    // A missing Content-Length becomes 0. The per-chunk progress reports are then
                    // skipped, and only the final 1.0 is sent.
                    long totalBytes = response.Content.Headers.ContentLength ?? 0;
                    long bytesRead = 0;

                    while (true)
                    {
                        // Each read is raced against a fresh delay. Both take the token, so a
                        // cancel ends either task.
                        Task<int> readTask = responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                        Task delayTask = Task.Delay(stallTimeout, cancellationToken);
                        Task completed = await Task.WhenAny(readTask, delayTask).ConfigureAwait(continueOnCapturedContext: false);
                        // The delay wins either on a stall or on a cancel.
                        // ThrowIfCancellationRequested turns the cancel case into an
                        // OperationCanceledException, so that case becomes a cancel result instead
                        // of a counted timeout.
                        if (completed == delayTask)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            throw new TimeoutException(
                                $"Document download stalled — no data received in {StreamReadStallTimeoutSeconds}s. " +
                                $"Read {bytesRead}/{totalBytes} bytes before stalling.");
                        }

                        int read = await readTask.ConfigureAwait(continueOnCapturedContext: false);
                        // A read of 0 marks the end of the body.
                        if (read <= 0)
                        {
                            break;
                        }

                        await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                        bytesRead += read;

                        // Example: after 4096 of 16384 bytes the report is 0.25.
                        if (progress != null && totalBytes > 0)
                        {
                            progress.Report((double)bytesRead / totalBytes);
                        }
                    }

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        progress?.Report(1.0);
                    }

                    // The stream is closed here, before the move, because the open FileShare.None
                    // handle would block File.Move. The using statement alone would close it only
                    // at the end of the block.
                    await fileStream.FlushAsync(cancellationToken);
                    fileStream.Close();

                    // File.Move without overwrite fails when the target exists, so the old copy is
                    // deleted first. An IOException on that delete is swallowed, and the Move then
                    // throws into the catch, which counts an attempt.
                    if (File.Exists(finalPath))
                    {
                        try
                        {
                            File.Delete(finalPath);
                        }
                        catch (IOException)
                        {
                        }
                    }

                    File.Move(tempPath, finalPath);

                    LocalDocument localDoc = new LocalDocument(doc, finalPath);
                    // When persist is false, the file has no index entry. A later
                    // GetLocalDocumentsAsync deletes it as an orphan, unless the index is empty at
                    // that time.
                    if (persist)
                    {
                        await SecureStorageLocalDocumentIndex.AddOrUpdateDocumentAsync(doc);
                        await SecureStorageLocalDocumentIndex.SaveAsync();
                    }

                    return Result.Succeeded(localDoc);
                }
                catch (Exception ex)
                {
                    // Every exception counts here, including stalls, move failures and index save
                    // failures. The next attempt starts over with a fresh link.
                    attempts++;
                    AppLogger.Logger.Warn(ex, "Document download attempt {0} failed.", attempts);

                    CleanupPartialDownload(ref tempPath);

                    // A cancel is never retried. The partial file is still removed first.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return new Result<LocalDocument>(false, null, "Canceled") { WasCanceled = true };
                    }
                }
            }

            // Reached only after three caught exceptions. The individual errors are only in the
            // log, not in this result.
            return Result.Failed<LocalDocument>("Failed to download document after retries.");
        }

        /// <summary>
        /// Deletes the temp file named by the caller's variable. A null or empty name, or a missing
        /// file, returns early and leaves the variable as it is. Otherwise the variable is cleared
        /// even if the delete threw, and the delete error is only logged, so cleanup never replaces
        /// the exception being handled.
        /// </summary>
        private static void CleanupPartialDownload(ref string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Warn(ex, "Failed to delete partial download after error/cancel.");
            }

            path = null;
        }

        /// <summary>
        /// Returns null when the index has no entry for the id. An entry whose file is missing is
        /// removed from the index and also yields null, so the index heals itself on lookup.
        /// </summary>
        public static async Task<LocalDocument> GetLocalDocumentAsync(Guid contentId)
        {
            LocalDocument result = null;
            DrmDocument indexDoc = await SecureStorageLocalDocumentIndex.GetDocumentAsync(contentId);
            if (indexDoc != null)
            {
                string documentPath = await GetDocumentPath(contentId);
                if (File.Exists(documentPath))
                {
                    result = new LocalDocument(indexDoc, documentPath);
                }
                else
                {
                    AppLogger.Logger.Warn("Removing index entry {0}: indexed as downloaded but no file on disk.", contentId);
                    await SecureStorageLocalDocumentIndex.RemoveDocumentAsync(contentId);
                }
            }

            return result;
        }

        public static async Task<List<LocalDocument>> GetLocalDocumentsAsync()
        {
            string docPath = await GetDocumentsDirectoryPath();
            // Only `*.pdf` files whose name parses as a Guid are considered. Any other file is
            // neither listed nor deleted.
            var parsedFiles = Directory.EnumerateFiles(docPath, "*.pdf")
                .Select<string, (Guid, string)?>(file => ((!Guid.TryParse(Path.GetFileNameWithoutExtension(file), out var contentId)) ? ((Guid, string)?)null : (contentId, file)))
                .Where(localDoc => localDoc.HasValue)
                .ToList();

            List<(Guid contentId, string path)> localFiles = parsedFiles.Select(((Guid contentId, string path)? localDoc) => localDoc.Value).ToList();
            // A ContentId that appears twice in the index makes ToDictionary throw.
            var localDocsById = (await SecureStorageLocalDocumentIndex.GetDocumentsAsync())
                .ToDictionary(d => d.ContentId);

            // An empty index while files are on disk is treated as a suspect read, not as "nothing
            // downloaded". Example: 0 entries and 5 files skips every orphan delete and returns an
            // empty list.
            bool skipCleanup = localDocsById.Count == 0 && localFiles.Count > 0;
            if (skipCleanup)
            {
                AppLogger.Logger.Warn("Local document index came back empty while {0} document file(s) are on disk. Skipping cleanup and leaving the files in place.", localFiles.Count);
            }

            List<LocalDocument> localDocs = new List<LocalDocument>();
            foreach (var fileDoc in localFiles)
            {
                if (localDocsById.TryGetValue(fileDoc.contentId, out var metaDoc))
                {
                    localDocs.Add(new LocalDocument(metaDoc, fileDoc.path));
                }
                else if (!skipCleanup)
                {
                    AppLogger.Logger.Warn("Deleting document file {0} with no matching entry in index", fileDoc.contentId);
                    // Not wrapped in a try, so a failed delete propagates out of this method and
                    // out of UpdateLocalDocumentsAsync.
                    File.Delete(fileDoc.path);
                }
            }

            foreach (var indexedDoc in localDocsById.Values)
            {
                // A linear scan of the file list for each index entry.
                bool fileExists = localFiles.Any(lf => lf.contentId == indexedDoc.ContentId);
                if (!fileExists)
                {
                    AppLogger.Logger.Warn("Deleting index entry {0} with no matching file on disk", indexedDoc.ContentId);
                    await SecureStorageLocalDocumentIndex.RemoveDocumentAsync(indexedDoc.ContentId);
                }
            }

            // Expired documents are collected first and deleted afterwards, because the deletes
            // must not run while localDocs is being enumerated. The FilePath keys also drive the
            // final filter.
            Dictionary<string, LocalDocument> expiredDocs = new Dictionary<string, LocalDocument>();
            foreach (LocalDocument localDoc in localDocs)
            {
                if (IsExpired(localDoc))
                {
                    expiredDocs.Add(localDoc.FilePath, localDoc);
                }
            }

            foreach (LocalDocument doc in expiredDocs.Values)
            {
                AppLogger.Logger.Info("Deleting expired document {0} that expired on {1}.", doc.Document.ContentId, doc.Document.Expiration);
                try
                {
                    // DeleteLocalDocumentAsync rebuilds the path from the ContentId. It removes
                    // the index entry only if that path exists.
                    await DeleteLocalDocumentAsync(doc.Document.ContentId);
                }
                catch (Exception e)
                {
                    // A failed delete is only logged. The document is still left out of the
                    // returned list below.
                    AppLogger.Logger.Error(e, $"Failed to delete expired document {doc.Document.ContentId}");
                }
            }

            return localDocs.Where((LocalDocument ld) => !expiredDocs.ContainsKey(ld.FilePath)).ToList();
        }

        /// <summary>
        /// Only documents that are already on disk, in the index and not expired are touched.
        /// Server documents that were never downloaded are ignored.
        /// </summary>
        public static async Task UpdateLocalDocumentsAsync(IEnumerable<DrmDocument> documents)
        {
            var localDocs = await GetLocalDocumentsAsync();
            var localDocsById = localDocs
                .ToDictionary(d => d.Document.ContentId);
            bool changed = false;
            // A null list is treated as empty, here and in the stale check below.
            foreach (DrmDocument serverDoc in documents ?? Enumerable.Empty<DrmDocument>())
            {
                if (localDocsById.ContainsKey(serverDoc.ContentId))
                {
                    await SecureStorageLocalDocumentIndex.AddOrUpdateDocumentAsync(serverDoc);
                    changed = true;
                }
            }

            foreach (LocalDocument staleDoc in localDocsById.Values)
            {
                // A null list gives `null != true`, which is true, so every local document counts
                // as stale and is removed.
                if (documents?.Any((DrmDocument doc) => doc.ContentId == staleDoc.Document.ContentId) != true)
                {
                    // Only the index entry is removed and the file stays on disk. The next
                    // GetLocalDocumentsAsync deletes that file as an orphan, as long as the index
                    // is not empty.
                    await SecureStorageLocalDocumentIndex.RemoveDocumentAsync(staleDoc.Document.ContentId, false);
                    changed = true;
                }
            }

            // The adds and removes above are written with a single SaveAsync, and only when
            // something changed.
            if (changed)
            {
                AppLogger.Logger.Info("Saving local documents updated from server documents");
                await SecureStorageLocalDocumentIndex.SaveAsync();
            }
        }

        /// <summary>
        /// When the file is missing, nothing happens, and the index entry is left in place.
        /// </summary>
        public static async Task DeleteLocalDocumentAsync(Guid contentId)
        {
            string path = await GetDocumentPath(contentId);
            if (File.Exists(path))
            {
                File.Delete(path);
                await SecureStorageLocalDocumentIndex.RemoveDocumentAsync(contentId, true);
            }
        }

        private static async Task<string> GetDocumentPath(Guid contentId)
        {
            // Example: content id X maps to `<docs folder>/X.pdf`. This is the same name that
            // GetLocalDocumentsAsync parses back into a Guid.
            return Path.Combine(await GetDocumentsDirectoryPath(), $"{contentId}.pdf");
        }

        private static Task<string> GetDocumentsDirectoryPath(bool ensureFolder = true)
        {
            return FilesystemPlatformService.GetAppDirectoryPath(AppDirectory.LocalDocuments, ensureFolder);
        }

        /// <summary>
        /// A document counts as expired only once the current UTC time is strictly past Expiration.
        /// An equal time is not expired.
        /// </summary>
        public static bool IsExpired(LocalDocument localDocument)
        {
            return DateTime.UtcNow > localDocument.Document.Expiration;
        }
    }
}
