/*
 * Caches video asset files under a per-user videos folder, with one lowercase subfolder per asset
 * id and relative paths checked so they cannot leave that folder. Writers stream into a GUID-named
 * .tmp file beside the target and then move it into place; the first writer to commit wins, and
 * later writers discard their temp file, so a cached file is never overwritten. Readers can check
 * for a file or open it for shared reading, and a whole asset can be measured or deleted as one
 * folder. Every path lookup goes through FilesystemPlatformService and so needs a user token.
 */
namespace Eureka.Services
{
    public static class FilesystemLocalVideoService
    {
        /// <summary>
        /// 64 KiB, used for the FileStream buffers and for every copy buffer.
        /// </summary>
        private const int BufferSize = 65536;

        /// <summary>
        /// Applies only to SaveStreamAsync. StreamToResponseAndCacheAsync has no stall check.
        /// </summary>
        private const int StreamReadStallTimeoutSeconds = 30;

        /// <summary>
        /// The delay doubles after each failed move: 40, 80, 160, 320, 640, 1280 ms, which is up to
        /// 2520 ms over the six attempts.
        /// </summary>
        private const int InitialCommitRetryDelayMs = 40;

        private const int MaxCommitAttempts = 6;

        private static Task<string> GetVideosRootAsync(bool ensureFolder = true)
        {
            return FilesystemPlatformService.GetAppDirectoryPath(AppDirectory.VideoCache, ensureFolder);
        }

        /// <summary>
        /// A blank id is rejected. The id is lowercased, so "ABC" and "abc" share one folder.
        /// </summary>
        public static async Task<string> GetAssetFolderAsync(string assetId, bool ensureFolder = true)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                throw new ArgumentException("assetId is required", "assetId");
            }
            string root = await GetVideosRootAsync(ensureFolder).ConfigureAwait(continueOnCapturedContext: false);
            if (string.IsNullOrWhiteSpace(root))
            {
                throw new InvalidOperationException("Video cache root not available.");
            }
            string folder = Path.Combine(root, assetId.ToLowerInvariant());
            if (ensureFolder && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        public static async Task<string> GetLocalPathAsync(string assetId, string restPath, bool ensureFolder = true)
        {
            string folder = await GetAssetFolderAsync(assetId, ensureFolder).ConfigureAwait(continueOnCapturedContext: false);
            // Both slash styles are accepted and leading slashes are stripped. For example,
            // "/seg/1.ts" and "\\seg\\1.ts" both map to `<asset folder>/seg/1.ts`. A null restPath
            // throws here.
            restPath = restPath.Replace('\\', '/').TrimStart('/');
            string relative = restPath.Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(folder, relative));
            // The trailing separator keeps a sibling folder such as "abc2" from passing as being
            // inside "abc". An empty restPath resolves to the folder itself without a separator,
            // so it fails this check and throws.
            string rootFull = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                // Example: "../other/x" resolves outside the asset folder and throws.
                throw new InvalidOperationException("Invalid restPath (path traversal).");
            }
            // Creates any nested directories the file will need, such as "seg" in "seg/1.ts".
            if (ensureFolder)
            {
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            return full;
        }

        public static async Task<bool> ExistsAsync(string assetId, string restPath)
        {
            // ensureFolder false means that a check never creates folders.
            string path = await GetLocalPathAsync(assetId, restPath, ensureFolder: false).ConfigureAwait(continueOnCapturedContext: false);
            return File.Exists(path);
        }

        /// <summary>
        /// Returns (null, 0) when the file is missing. Otherwise the caller owns the stream and
        /// must dispose it. The length is read before the file is opened.
        /// </summary>
        public static async Task<(FileStream? Stream, long Length)> TryOpenReadAsync(string assetId, string restPath)
        {
            string path = await GetLocalPathAsync(assetId, restPath, ensureFolder: false).ConfigureAwait(continueOnCapturedContext: false);
            if (!File.Exists(path))
            {
                return (null, 0L);
            }
            FileInfo info = new FileInfo(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            return (stream, info.Length);
        }

        public static async Task SaveBytesAsync(string assetId, string restPath, byte[] data, CancellationToken ct = default(CancellationToken))
        {
            string finalPath = await GetLocalPathAsync(assetId, restPath, ensureFolder: true).ConfigureAwait(continueOnCapturedContext: false);

            // An existing cached file is kept and the data is discarded.
            if (File.Exists(finalPath))
                return;

            string tmpPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(tmpPath, data, ct).ConfigureAwait(continueOnCapturedContext: false);

            // On any commit failure, including a cancel, the temp file is removed and the
            // exception is rethrown.
            try
            {
                await CommitTempWithRetryAsync(tmpPath, finalPath, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                TryDelete(tmpPath);
                throw;
            }
        }

        /// <summary>
        /// Copies the upstream to the response while caching the same bytes. When the file is
        /// already cached, the upstream is still relayed and the cached copy is not read.
        /// </summary>
        public static async Task StreamToResponseAndCacheAsync(string assetId, string restPath, Stream upstream, Stream response, CancellationToken ct = default(CancellationToken))
        {
            string finalPath = await GetLocalPathAsync(assetId, restPath, ensureFolder: true).ConfigureAwait(continueOnCapturedContext: false);
            if (File.Exists(finalPath))
            {
                await upstream.CopyToAsync(response, BufferSize, ct).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }
            string tmpPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await using FileStream file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true);
            byte[] buffer = new byte[BufferSize];
            while (true)
            {
                // There is no stall timeout here. The read waits as long as the upstream does, or
                // until ct is canceled.
                int read = await upstream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(continueOnCapturedContext: false);
                if (read <= 0)
                {
                    break;
                }
                // Each chunk goes to the response before the file, so the client gets the data
                // first.
                await response.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(continueOnCapturedContext: false);
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            await file.FlushAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            // Closed before the move: an open handle without sharing blocks it on Windows.
            await file.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
            // A single commit try with no retry. When another writer committed first, this temp
            // file is discarded. Any move failure is swallowed after a best-effort delete, so a
            // failure to cache never fails the response.
            try
            {
                if (File.Exists(finalPath))
                {
                    File.Delete(tmpPath);
                }
                else
                {
                    File.Move(tmpPath, finalPath);
                }
            }
            catch
            {
                try
                {
                    if (File.Exists(tmpPath))
                    {
                        File.Delete(tmpPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Progress reports cumulative bytes. Example: reads of 65536 and 1000 bytes report 65536,
        /// then 66536.
        /// </summary>
        public static async Task SaveStreamAsync(string assetId, string restPath, Stream upstream, CancellationToken ct = default(CancellationToken), IProgress<long>? bytesWritten = null)
        {
            string finalPath = await GetLocalPathAsync(assetId, restPath, ensureFolder: true).ConfigureAwait(continueOnCapturedContext: false);
            if (File.Exists(finalPath))
                return;

            string tmpPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // The await using block closes the file before the commit, which the move needs.
                await using (FileStream file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    byte[] buffer = new byte[BufferSize];
                    long total = 0;
                    TimeSpan stallTimeout = TimeSpan.FromSeconds(StreamReadStallTimeoutSeconds);

                    while (true)
                    {
                        // AsTask turns the ValueTask into a Task so it can be passed to
                        // Task.WhenAny.
                        var readTask = upstream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).AsTask();
                        var delayTask = Task.Delay(stallTimeout, ct);
                        var completed = await Task.WhenAny(readTask, delayTask).ConfigureAwait(continueOnCapturedContext: false);
                        // The delay wins on a stall or on a cancel. A cancel is rethrown as
                        // OperationCanceledException, not as a timeout.
                        if (completed == delayTask)
                        {
                            ct.ThrowIfCancellationRequested();
                            throw new TimeoutException(
                                $"Segment download stalled — no data received in {StreamReadStallTimeoutSeconds}s.");
                        }

                        int read = await readTask.ConfigureAwait(continueOnCapturedContext: false);
                        if (read <= 0)
                            break;

                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(continueOnCapturedContext: false);
                        total += read;

                        bytesWritten?.Report(total);
                    }

                    await file.FlushAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                }

                await CommitTempWithRetryAsync(tmpPath, finalPath, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch
            {
                TryDelete(tmpPath);
                throw;
            }
        }

        /// <summary>
        /// Moves the temp file onto the final path. If the final file already exists, another
        /// writer won, and the temp file is discarded instead. IOException and
        /// UnauthorizedAccessException are retried with backoff; any other exception propagates at
        /// once. Each attempt first checks ct.
        /// </summary>
        private static async Task CommitTempWithRetryAsync(string tmpPath, string finalPath, CancellationToken ct)
        {
            int delayMs = InitialCommitRetryDelayMs;

            for (int attempt = 0; attempt < MaxCommitAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                if (File.Exists(finalPath))
                {
                    TryDelete(tmpPath);
                    return;
                }

                try
                {
                    File.Move(tmpPath, finalPath);
                    return;
                }
                catch (IOException)
                {
                    // The move may have failed because another writer created the target in the
                    // meantime. That counts as success.
                    if (File.Exists(finalPath))
                    {
                        TryDelete(tmpPath);
                        return;
                    }

                    // This delay throws on cancel, which ends the retries. The caller then deletes
                    // the temp file.
                    await Task.Delay(delayMs, ct).ConfigureAwait(continueOnCapturedContext: false);
                    delayMs *= 2;
                }
                catch (UnauthorizedAccessException)
                {
                    if (File.Exists(finalPath))
                    {
                        TryDelete(tmpPath);
                        return;
                    }

                    await Task.Delay(delayMs, ct).ConfigureAwait(continueOnCapturedContext: false);
                    delayMs *= 2;
                }
            }

            if (File.Exists(finalPath))
            {
                TryDelete(tmpPath);
                return;
            }

            // Thrown after six failed moves when the target still does not exist. The caller's
            // catch then deletes the temp file.
            throw new IOException("Failed to commit cached file (still locked): " + finalPath);
        }

        /// <summary>
        /// A best-effort delete: a blank path, a missing file or any error is ignored.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the whole asset folder, including temp files. Exceptions from Directory.Delete
        /// propagate.
        /// </summary>
        public static async Task DeleteAssetAsync(string assetId)
        {
            string folder = await GetAssetFolderAsync(assetId, ensureFolder: false).ConfigureAwait(continueOnCapturedContext: false);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>
        /// Returns 0 when the folder does not exist. Otherwise sums all files, including temp files
        /// being written, on a thread-pool thread. A file that vanishes or cannot be read adds
        /// nothing.
        /// </summary>
        public static async Task<long> GetAssetSizeBytesAsync(string assetId)
        {
            string folder = await GetAssetFolderAsync(assetId, ensureFolder: false).ConfigureAwait(continueOnCapturedContext: false);
            if (!Directory.Exists(folder))
            {
                return 0L;
            }
            return await Task.Run(delegate
            {
                long size = 0L;
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        size += new FileInfo(file).Length;
                    }
                    catch
                    {
                    }
                }
                return size;
            }).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
