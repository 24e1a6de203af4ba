// Services/VideoVariantEstimator.cs
using System.Net.Http;
using System.Text.RegularExpressions;
using Eureka.Utils;

namespace Eureka.Services;

/// <summary>
/// One shared HttpClient serves every request so connections are reused across calls.
/// </summary>
public static class VideoVariantEstimator
{
    private static readonly HttpClient _http = new();

    // Cache: key = "assetId/variant" (e.g. "361_teacher/720p")
    // subsequent opens return instantly without any network calls. Concurrent, as estimates for
    // different keys read and write it at once.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _sizeCache =
        new(StringComparer.OrdinalIgnoreCase);

    // Prevent duplicate concurrent sampling for the same asset/variant
    private static readonly Dictionary<string, SemaphoreSlim> _cacheLocks =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _cacheLockGate = new();

    // How many segments to sample — enough to give a statistically reasonable average
    private const int SampleSegmentCount = 10;

    /// <summary>
    /// Semaphores are created once per key and never removed, so the dictionary grows with every
    /// distinct asset and variant that is requested.
    /// </summary>
    private static SemaphoreSlim GetCacheLock(string key)
    {
        lock (_cacheLockGate)
        {
            if (!_cacheLocks.TryGetValue(key, out var sem))
                _cacheLocks[key] = sem = new SemaphoreSlim(1, 1);
            return sem;
        }
    }

    /// <summary>
    /// Estimates the real size of a video variant:
    ///   1. Download the variant .m3u8
    ///   2. Parse all .ts segment filenames
    ///   3. Fire HEAD requests for up to SampleSegmentCount segments in parallel
    ///   4. Average the sampled sizes × total segment count = full file estimate
    ///
    /// Results are cached per (assetId, variant) so later calls return without network access.
    /// Returns null if sampling fails.
    /// </summary>
    public static async Task<long?> GetActualSizeBytesAsync(
        string assetId, string variant, string title, CancellationToken ct = default)
    {
        // Normalise casing so "TEACHER/1080p" and "teacher/1080p" share one cache entry
        assetId = assetId.Trim().ToLowerInvariant();
        // Trimming slashes keeps "/720p/" and "720p" on one cache key and avoids a doubled slash
        // in the URL.
        variant = variant.Trim().Trim('/').ToLowerInvariant(); // strip leading/trailing slashes first

        string cacheKey = $"{assetId}/{variant}";

        // ── Per-key async lock — prevents duplicate sampling for the same asset/variant ──
        var lockSem = GetCacheLock(cacheKey);
        // Waiting can throw on cancellation before the try block starts, so the finally never
        // releases a slot that was not taken.
        await lockSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // ── Cache hit — instant, no network ──────────────────────────────────────────
            if (_sizeCache.TryGetValue(cacheKey, out long cached))
                return cached;

            // ── Step 1: Download variant playlist with GET ──────────────────────────────
            string remoteRoot = $"{Config.AppConfig.VideoStorageUrl}{assetId}/";
            string playlistUrl = $"{remoteRoot}{variant}/{assetId}.m3u8";

            using var playlistResp = await _http.GetAsync(playlistUrl, ct).ConfigureAwait(false);
            if (!playlistResp.IsSuccessStatusCode)
            {
                AppLogger.Logger.Warn("[Estimator] Variant playlist not found for '{0}' ({1}): {2}",
                    title, variant, playlistResp.StatusCode);
                return null;
            }

            string playlist = await playlistResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var segments = ParseSegmentLines(playlist);

            if (segments.Count == 0)
            {
                AppLogger.Logger.Warn("[Estimator] No segments found for '{0}' ({1})", title, variant);
                return null;
            }

            // ── Step 2: Pick N evenly-spaced segment indices to sample ───────────────
            // Evenly spaced across the whole file gives a fair average for variable bitrate
            int sampleCount = Math.Min(SampleSegmentCount, segments.Count);
            // Dividing before rounding spreads samples over the whole list; with 25 segments and
            // 10 samples the step is 2.5, giving indices 0, 3, 5, 8, 10, 13, 15, 18, 20, 23. The
            // largest index is below Count, so it never runs past the end.
            double step = (double)segments.Count / sampleCount;

            // Distinct drops indices that round to the same value, so the array below can be
            // shorter than sampleCount.
            var sampleIndices = Enumerable.Range(0, sampleCount)
                .Select(i => (int)Math.Round(i * step))
                .Distinct()
                .ToList();

            // ── Step 3: Fire HEAD requests for sampled segments in parallel ──────────
            var segmentSizes = new long[sampleIndices.Count];

            // The Select overload with a position index fills slot i, so each parallel task writes
            // only its own array element and no lock is needed.
            await Task.WhenAll(sampleIndices.Select(async (segIndex, i) =>
            {
                string segUrl = $"{remoteRoot}{variant}/{segments[segIndex]}";
                try
                {
                    // Use HEAD to read Content-Length without downloading any bytes.
                    // HttpCompletionOption.ResponseHeadersRead ensures we never buffer the body into memory.
                    using var req = new HttpRequestMessage(HttpMethod.Head, segUrl);
                    using var resp = await _http.SendAsync(
                        req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    // A failed request or a missing Content-Length leaves the slot at zero, and
                    // the zero filter below keeps it out of the average.
                    if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength.HasValue)
                        segmentSizes[i] = resp.Content.Headers.ContentLength.Value;
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Warn(ex, "[Estimator] HEAD failed for sample segment {0}", segments[segIndex]);
                }
            })).ConfigureAwait(false);

            // The average uses only sizes that came back; one good sample out of ten is enough to
            // give an estimate.
            var valid = segmentSizes.Where(s => s > 0).ToList();
            if (valid.Count == 0)
            {
                AppLogger.Logger.Warn("[Estimator] All sample HEADs failed for '{0}' ({1})", title, variant);
                return null;
            }

            // ── Step 4: Project to full file and cache ────────────────────────────────
            long actual = (long)(valid.Average() * segments.Count);
            actual += 512 * 1024; // fixed container overhead allowance

            // Only successful estimates are cached, so a failure is retried from the network on
            // the next call.
            _sizeCache[cacheKey] = actual; // cache so re-opening is instant
            return actual;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            AppLogger.Logger.Warn(ex, "[Estimator] GetActualSizeBytesAsync failed for '{0}' ({1})", title, variant);
            return null;
        }
        finally
        {
            lockSem.Release();
        }
    }

    /// <summary>
    /// Format bytes to a short human-readable string.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Sizes under 1024 MB are shown as whole megabytes; 1,610,612,736 bytes becomes "1.5 GB".
        if (bytes <= 0) return "0 MB";
        double mb = bytes / 1_048_576.0;
        if (mb < 1024)
            return $"{mb:0} MB";
        double gb = mb / 1024.0;
        return $"{gb:0.0} GB";
    }

    /// <summary>
    /// Downloads the asset master .m3u8 root playlist and returns
    /// a dictionary of <quality, bandwidth-in-bits-per-sec> from
    /// all #EXT-X-STREAM-INF entries.
    ///
    /// Recognised qualities: "360p", "480p", "720p", "1080p".
    /// Unknown variants are skipped (e.g. audio-only manifests).
    /// </summary>
    public static async Task<Dictionary<string, long>> GetBandwidthsAsync(
        string assetId, string title, CancellationToken ct = default)
    {
        string masterUrl = $"{Config.AppConfig.VideoStorageUrl}{assetId}/{assetId}.m3u8";

        using var resp = await _http.GetAsync(masterUrl, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Master playlist failed {resp.StatusCode} for '{title}'");

        string text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // Regex finds pairs of  #EXT-X-STREAM-INF: <attrs> newline <uri>
        var regex = new Regex(
            @"#EXT-X-STREAM-INF:(?<attrs>[^\r\n]+)\r?\n\s*(?<uri>[^\r\n#][^\r\n]*)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in regex.Matches(text))
        {
            string attrs = match.Groups["attrs"].Value;
            string uri = match.Groups["uri"].Value.Trim();

            // Leading "./" and "/" are stripped so the quality prefix test works on relative and
            // root-style URIs alike.
            if (uri.StartsWith("./", StringComparison.Ordinal))
                uri = uri[2..];
            uri = uri.TrimStart('/');

            string quality =
                uri.StartsWith("360p/", StringComparison.OrdinalIgnoreCase) ? "360p" :
                uri.StartsWith("480p/", StringComparison.OrdinalIgnoreCase) ? "480p" :
                uri.StartsWith("720p/", StringComparison.OrdinalIgnoreCase) ? "720p" :
                uri.StartsWith("1080p/", StringComparison.OrdinalIgnoreCase) ? "1080p" :
                null!;

            if (quality is null) continue;

            var bandwidth = TryParseBandwidth(attrs);
            if (bandwidth is null) continue;

            // When two entries share a quality, the later one replaces the earlier.
            result[quality] = bandwidth.Value;
        }

        return result;
    }

    // ── Estimation formula ────────────────────────────────────────────────
    // bits-per-second × seconds = bits; divide by 8 → bytes.
    // We add 2 MB flat overhead for container headers / encryption metadata.
    public static long EstimateBytes(int durationSeconds, long bandwidthBitsPerSec)
    {
        // Zero or negative input returns 0, which FormatEstimatedSize turns into null.
        if (durationSeconds <= 0 || bandwidthBitsPerSec <= 0) return 0;

        const long containerOverhead = 2L * 1024 * 1024;

        // Multiplying in long before dividing avoids int overflow; 5,000,000 bps for 600 s gives
        // 375,000,000 bytes plus 2,097,152 of overhead.
        return (long)Math.Ceiling(
            (bandwidthBitsPerSec * (long)durationSeconds) / 8.0)
               + containerOverhead;
    }

    public static string? FormatEstimatedSize(
        int durationSeconds, long bandwidthBitsPerSec)
    {
        long bytes = EstimateBytes(durationSeconds, bandwidthBitsPerSec);
        return bytes > 0 ? FormatBytes(bytes) : null;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static long? TryParseBandwidth(string attrs)
    {
        var m = Regex.Match(attrs, @"BANDWIDTH=(\d+)", RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        return long.TryParse(m.Groups[1].Value, out long bw) ? bw : null;
    }

    /// <summary>
    /// Keeps only non-comment lines ending in ".ts", with any "./" prefix removed; each name is
    /// resolved relative to the variant folder. Splitting on '\n' and trimming also handles CRLF
    /// line endings.
    /// </summary>
    private static List<string> ParseSegmentLines(string playlistText)
    {
        var results = new List<string>();
        foreach (var raw in playlistText.Split('\n'))
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            if (line.StartsWith("./")) line = line.Substring(2);
            if (line.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                results.Add(line);
        }
        return results;
    }
}
