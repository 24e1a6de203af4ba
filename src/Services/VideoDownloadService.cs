/*
 * Downloads one HLS video asset for offline use. It wipes any local copy, probes which subtitle
 * languages exist on the server, then fetches the master playlist, one variant playlist, the found
 * subtitle files and all of that variant's segments into local storage through
 * FilesystemLocalVideoService. Playlists are rewritten so key URLs point at a local route, and the
 * rewritten variant playlist supplies the segment list. Every fetch except the subtitle probe goes
 * through a retry helper with exponential backoff for errors the classifier marks transient. On
 * success the video model is updated and optionally written to the secure index; on cancel or
 * failure the partial asset folder is deleted and a failed Result is returned.
 */
using Eureka.Models;
using Eureka.Utils;
using System.Text;
using System.Text.RegularExpressions;

namespace Eureka.Services
{
    public static class VideoDownloadService
    {
        /// <summary>
        /// One shared client for every probe, playlist, subtitle and segment request in this class.
        /// </summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Probed in this order, so the found list keeps it; each code becomes part of the file
        /// name {assetId}_{code}.vtt both remotely and locally.
        /// </summary>
        private static readonly string[] SubtitleLanguageCodes =
        [
            "en-US","es-ES","fr-FR","de-DE","it-IT","pt-BR","zh-CN","ja-JP","ko-KR","ru-RU","zh-TW"
        ];

        // Soft cap; the UI warns and offers to delete old videos when this is exceeded.
        public const int MaxDownloadedVideos = 20;

        /// <summary>
        /// Attempt counts include the first try, so 3 means at most two retries, waiting 1s and
        /// then 2s.
        /// </summary>
        private const int MaxSegmentAttempts = 3;
        private const int MaxSegmentConcurrency = 4;
        private const int MaxSubtitleAttempts = 3;
        private const int MaxPlaylistAttempts = 3;
        /// <summary>
        /// Applies only to playlist and subtitle fetches; segment requests get no per-request limit
        /// from this class.
        /// </summary>
        private const int SmallDownloadTimeoutSeconds = 30;

        /// <summary>
        /// Attempt cap plus a label that appears only in retry log messages.
        /// </summary>
        private sealed record RetrySpec(int MaxAttempts, string OperationLabel);

        private static readonly HashSet<string> SupportedVariants = new(StringComparer.OrdinalIgnoreCase)
            { "360p", "720p", "1080p" };

        /// <summary>
        /// Throws only for a null video; every other failure, including cancellation, comes back as
        /// a failed Result. On success it returns the same instance that was passed in, now
        /// mutated.
        /// </summary>
        public static async Task<Result<DrmVideo>> DownloadVideoAsync(
            DrmVideo video,
            string variant,                       // EXACT: "360p" | "720p" | "1080p" (case-insensitive input)
            bool persist = true,
            CancellationToken ct = default,
            IProgress<double>? progress = null)   // 0..1
        {
            if (video is null)
                throw new ArgumentNullException(nameof(video));

            if (string.IsNullOrWhiteSpace(video.AssetId))
                return new Result<DrmVideo>(false, null, "Missing AssetId.");

            if (string.IsNullOrWhiteSpace(variant))
                return new Result<DrmVideo>(false, null, "Missing variant.");

            // Example: " /720P/ " becomes "720p"; the normalized value names the subfolder both
            // remotely and locally.
            variant = variant.Trim().Trim('/').ToLowerInvariant();
            // The normalized id builds the remote URL and the local folder name, so both paths use
            // the same casing.
            var assetId = video.AssetId.Trim().ToLowerInvariant();

            if (!SupportedVariants.Contains(variant))
                return new Result<DrmVideo>(false, null, $"Unsupported variant '{variant}' (expected 360p, 720p, or 1080p).");

            // VideoStorageUrl is joined without a separator, so it must end with a slash to form a
            // valid path.
            var remoteRoot = $"{Config.AppConfig.VideoStorageUrl}{assetId}/";

            // IMPORTANT:
            // This download uses DELETE-ALL-FIRST semantics (intentional).
            // We do NOT resume or reuse partially-written assets.
            try
            {
                await FilesystemLocalVideoService.DeleteAssetAsync(assetId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed delete only logs, so leftover files may sit beside the new ones.
                AppLogger.Logger.Warn(ex, "[VideoDownload] Failed to clear old cached folder; continuing.");
            }

            try
            {
                // Subtitles: discover which language files exist for this asset.
                // Each language is a HEAD probe; missing files just don't appear.
                var subtitleCodes = await ProbeSubtitleLanguagesAsync(remoteRoot, assetId, ct).ConfigureAwait(false);

                // Local paths mirror the remote ones: master at {assetId}.m3u8, variant at
                // {variant}/{assetId}.m3u8.
                var masterRest = assetId + ".m3u8";
                var variantRest = variant + "/" + assetId + ".m3u8";

                progress?.Report(0);

                // 1) master
                var masterText = RewritePlaylist(await RetryOnTransientAsync(
                    ct => DownloadTextAsync(remoteRoot + masterRest, ct),
                    new RetrySpec(MaxPlaylistAttempts, $"master playlist {masterRest}"),
                    ct).ConfigureAwait(false));

                // The master is saved unparsed; only the chosen variant's segments are fetched, so
                // other variants it lists have no local files.
                await FilesystemLocalVideoService.SaveBytesAsync(
                    assetId, masterRest, Encoding.UTF8.GetBytes(masterText), ct).ConfigureAwait(false);

                // 2) variant playlist
                var variantText = await RetryOnTransientAsync(
                    ct => DownloadTextAsync(remoteRoot + variantRest, ct),
                    new RetrySpec(MaxPlaylistAttempts, $"variant playlist {variantRest}"),
                    ct).ConfigureAwait(false);

                // Rewriting also strips leading "./" from each line, so segment entries parse as
                // plain relative names.
                var variantRewritten = RewritePlaylist(variantText);

                await FilesystemLocalVideoService.SaveBytesAsync(
                    assetId, variantRest, Encoding.UTF8.GetBytes(variantRewritten), ct).ConfigureAwait(false);

                var segments = ParseSegmentLines(variantRewritten);
                // An empty segment list deletes the saved playlists, as the other failures do.
                if (segments.Count == 0)
                {
                    try { await FilesystemLocalVideoService.DeleteAssetAsync(assetId).ConfigureAwait(false); } catch { }
                    return new Result<DrmVideo>(false, null, "Variant playlist contained no segments.");
                }

                // Progress weights: master(1) + variant(1) + segments(N) + subtitles(M)
                var totalUnits = 2 + segments.Count + subtitleCodes.Count;
                // Example: 10 segments and 2 subtitles give 14 units; after both playlists
                // progress is 2/14 ≈ 0.14, and each subtitle or segment adds 1/14.
                var doneUnits = 2;
                progress?.Report(doneUnits / (double)totalUnits);

                // 3) Subtitles - one .vtt per discovered language, downloaded sequentially.
                var downloadedSubtitles = new List<string>();
                // Every subtitle found by the probe must download; if one still fails after its
                // retries, the whole download fails instead of that language being skipped.
                foreach (var code in subtitleCodes)
                {
                    ct.ThrowIfCancellationRequested();

                    var vttRest = assetId + "_" + code + ".vtt";
                    var vttUrl = remoteRoot + vttRest;

                    // The retry covers both the fetch and the save, so a transient save failure
                    // repeats the fetch too.
                    await RetryOnTransientAsync(
                        async innerCt =>
                        {
                            var vttBytes = await DownloadBytesAsync(vttUrl, innerCt).ConfigureAwait(false);
                            await FilesystemLocalVideoService.SaveBytesAsync(assetId, vttRest, vttBytes, innerCt).ConfigureAwait(false);
                        },
                        new RetrySpec(MaxSubtitleAttempts, $"subtitle {code}"),
                        ct).ConfigureAwait(false);

                    downloadedSubtitles.Add(code);
                    progress?.Report(++doneUnits / (double)totalUnits);
                }

                // 4) Segments in parallel, capped so a large download doesn't slam the device.
                // Each segment retries on transient network errors with exponential backoff.
                AppLogger.Logger.Info("[VideoDownload] Starting parallel download of {0} segments with concurrency {1}", segments.Count, MaxSegmentConcurrency);

                // Passing ct lets ForEachAsync stop starting new segments once the caller cancels.
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = MaxSegmentConcurrency,
                    CancellationToken = ct
                };

                // If a segment still fails after its retries, ForEachAsync cancels innerCt for the
                // others and rethrows, so one bad segment fails the whole download.
                await Parallel.ForEachAsync(segments, parallelOptions, async (seg, innerCt) =>
                {
                    // Segment names are relative to the variant folder, so the URL and the local
                    // path are both {variant}/{segment}.
                    var segRest = variant + "/" + seg;
                    var segUrl = remoteRoot + segRest;

                    // Passing innerCt instead of ct means a sibling's failure also ends this
                    // segment's retries and backoff waits.
                    await RetryOnTransientAsync(
                        async retryCt =>
                        {
                            // Headers-only completion plus streaming into SaveStreamAsync keeps
                            // whole segments out of memory; each retry issues a fresh GET because
                            // the stream is consumed.
                            using var resp = await Http
                                .GetAsync(segUrl, HttpCompletionOption.ResponseHeadersRead, retryCt)
                                .ConfigureAwait(false);

                            // Carrying the status code sends this failure to the HTTP catch below,
                            // which returns that code in the Result.
                            if (!resp.IsSuccessStatusCode)
                                throw new HttpRequestException(
                                    $"Failed downloading segment {segRest}. StatusCode: {resp.StatusCode}",
                                    null,
                                    resp.StatusCode);

                            await using var stream = await resp.Content.ReadAsStreamAsync(retryCt).ConfigureAwait(false);
                            await FilesystemLocalVideoService.SaveStreamAsync(assetId, segRest, stream, retryCt).ConfigureAwait(false);
                        },
                        new RetrySpec(MaxSegmentAttempts, $"segment {segRest}"),
                        innerCt).ConfigureAwait(false);

                    // progress is thread-safe (Progress<T> posts to captured SyncCtx), but we still gate via Interlocked
                    var done = Interlocked.Increment(ref doneUnits);
                    // Reports can arrive out of order across tasks, because each one reports the
                    // count its own increment returned.
                    progress?.Report(done / (double)totalUnits);
                }).ConfigureAwait(false);

                // Mark variant in the model BEFORE persisting the index, so the offline index has it.
                video.DownloadVariant = variant;
                video.SubtitleLanguages = downloadedSubtitles;

                // A missing key does not fail the download; it only logs a warning.
                if (string.IsNullOrWhiteSpace(video.EncryptionKey))
                    AppLogger.Logger.Warn("[VideoDownload] EncryptionKey missing for '{0}'; offline playback may fail.", video.Title);

                // When persist is false, the index is neither updated here nor below.
                if (persist)
                {
                    // This first write records the variant and subtitles; the second write below
                    // adds DownloadedBytes, which is known only once every file is on disk.
                    await SecureStorageLocalVideoIndex.AddOrUpdateAsync(video).ConfigureAwait(false);
                    await SecureStorageLocalVideoIndex.SaveAsync().ConfigureAwait(false);
                }

                AppLogger.Logger.Info("[VideoDownload] Completed '{0}' variant={1} segs={2} subs={3}",
                    video!.Title, variant, segments.Count, downloadedSubtitles.Count);

                video.DownloadVariant = variant;
                video.DownloadedBytes = await FilesystemLocalVideoService.GetAssetSizeBytesAsync(video.AssetId);

                if (persist)
                {
                    await SecureStorageLocalVideoIndex.AddOrUpdateAsync(video);
                    await SecureStorageLocalVideoIndex.SaveAsync();
                }

                progress?.Report(1);
                return Result.Succeeded(video);
            }
            // Only the caller's cancellation; a request's own timeout is a failure like any other.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                AppLogger.Logger.Info("[VideoDownload] Canceled '{0}'", video.Title);

                // Best-effort cleanup of any partial state.
                try { await FilesystemLocalVideoService.DeleteAssetAsync(assetId).ConfigureAwait(false); } catch { }
                // Removes the video's index entry as well as its files, whether or not persist was
                // set.
                try { await SecureStorageLocalVideoIndex.RemoveAsync(video.VideoDbId, true).ConfigureAwait(false); } catch { }

                return new Result<DrmVideo>(false, null, "Canceled") { WasCanceled = true };
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode != null)
            {
                AppLogger.Logger.Error(httpEx, "[VideoDownload] HTTP error '{0}'", video!.Title);
                try { await FilesystemLocalVideoService.DeleteAssetAsync(assetId).ConfigureAwait(false); } catch { }
                return new Result<DrmVideo>(false, null, httpEx.Message) { StatusCode = httpEx.StatusCode };
            }
            catch (Exception ex)
            {
                // Catches timeouts, storage errors, and network errors that were not retried or
                // ran out of attempts.
                AppLogger.Logger.Error(ex, "[VideoDownload] Failed '{0}'", video!.Title);
                try { await FilesystemLocalVideoService.DeleteAssetAsync(assetId).ConfigureAwait(false); } catch { }
                return new Result<DrmVideo>(false, null, "Unable to download video: " + ex.Message);
            }
        }

        /// <summary>
        /// Loops until the operation succeeds. It retries only while ct is not canceled, the
        /// classifier calls the error transient and attempts remain; otherwise the original
        /// exception propagates unchanged.
        /// </summary>
        private static async Task RetryOnTransientAsync(
            Func<CancellationToken, Task> operation,
            RetrySpec spec,
            CancellationToken ct)
        {
            var attempt = 0;

            while (true)
            {
                attempt++;

                try
                {
                    await operation(ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested
                    && NetworkErrorClassifier.IsTransientNetworkError(ex)
                    && attempt < spec.MaxAttempts)
                {
                    // Example with MaxAttempts 3: wait 1s after attempt 1 and 2s after attempt 2;
                    // attempt 3's failure is not caught, because attempt then equals MaxAttempts.
                    var backoff = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                    AppLogger.Logger.Warn("[VideoDownload] Transient failure for {0} (attempt {1}/{2}), retrying in {3}s: {4}",
                        spec.OperationLabel, attempt, spec.MaxAttempts, backoff.TotalSeconds, ex.Message);

                    // A cancel during the wait throws out of the loop instead of retrying.
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Same loop as the overload above, for operations that return a value.
        /// </summary>
        private static async Task<T> RetryOnTransientAsync<T>(
            Func<CancellationToken, Task<T>> operation,
            RetrySpec spec,
            CancellationToken ct)
        {
            var attempt = 0;

            while (true)
            {
                attempt++;

                try
                {
                    return await operation(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested
                    && NetworkErrorClassifier.IsTransientNetworkError(ex)
                    && attempt < spec.MaxAttempts)
                {
                    var backoff = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
                    AppLogger.Logger.Warn("[VideoDownload] Transient failure for {0} (attempt {1}/{2}), retrying in {3}s: {4}",
                        spec.OperationLabel, attempt, spec.MaxAttempts, backoff.TotalSeconds, ex.Message);

                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
            }
        }

        private static async Task<string> DownloadTextAsync(string url, CancellationToken ct)
        {
            // The linked source fires on either the caller's token or the 30-second limit, and the
            // limit covers both the headers and the body read.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(SmallDownloadTimeoutSeconds));

            try
            {
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"GET {url} failed: {(int)resp.StatusCode} {resp.StatusCode}", null, resp.StatusCode);

                return await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // If the caller's token is not canceled, the limit fired; it surfaces as
                // TimeoutException so the download method does not treat it as a user cancel.
                throw new TimeoutException($"GET {url} timed out after {SmallDownloadTimeoutSeconds}s.");
            }
        }

        /// <summary>
        /// Same timeout handling as DownloadTextAsync, but returns raw bytes; used for subtitle
        /// files.
        /// </summary>
        private static async Task<byte[]> DownloadBytesAsync(string url, CancellationToken ct)
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(SmallDownloadTimeoutSeconds));

            try
            {
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"GET {url} failed: {(int)resp.StatusCode} {resp.StatusCode}", null, resp.StatusCode);

                return await resp.Content.ReadAsByteArrayAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"GET {url} timed out after {SmallDownloadTimeoutSeconds}s.");
            }
        }

        // Key URLs are rewritten to the local /videokey/ route so playback works offline.
        private static string RewritePlaylist(string playlist)
        {
            if (string.IsNullOrWhiteSpace(playlist)) return playlist;
            // The full URL is replaced before the bare path; in the other order the host would
            // remain in front of /videokey/.
            var rewritten = playlist.Replace("https://www.learning-portal.example/videos/keys/", "/videokey/")
                                    .Replace("/videos/keys/", "/videokey/");
            // Multiline mode makes ^ match at every line start, so "./seg1.ts" becomes "seg1.ts",
            // while "./" elsewhere in a line is kept.
            return Regex.Replace(rewritten, @"(?m)^\./", "");
        }

        private static List<string> ParseSegmentLines(string variantPlaylistText)
        {
            var lines = variantPlaylistText.Split('\n');
            var segs = new List<string>();

            foreach (var raw in lines)
            {
                // Trim also drops the '\r' that CRLF line endings leave after splitting on '\n'.
                var line = raw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                if (line.StartsWith("./")) line = line[2..];
                // Only lines ending in .ts count, case-insensitively: "./Seg_01.TS" is kept as
                // "Seg_01.TS", while a nested .m3u8 line is dropped.
                if (line.EndsWith(".ts", StringComparison.OrdinalIgnoreCase)) segs.Add(line);
            }
            return segs;
        }

        /// <summary>
        /// Sends one HEAD request per code, in sequence; any success status counts the language as
        /// present.
        /// </summary>
        private static async Task<List<string>> ProbeSubtitleLanguagesAsync(
            string remoteRoot,
            string assetId,
            CancellationToken ct)
        {
            var found = new List<string>();

            foreach (var code in SubtitleLanguageCodes)
            {
                // This check is what ends the loop on cancel, since a cancel during a request is
                // swallowed by the catch below.
                ct.ThrowIfCancellationRequested();

                var url = $"{remoteRoot}{assetId}_{code}.vtt";

                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, url);
                    using var response = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                        .ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                        found.Add(code);
                }
                catch
                {
                    // Network/timeout/etc - skip this language, don't fail the whole download.
                }
            }

            return found;
        }
    }
}
