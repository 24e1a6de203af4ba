using Eureka.Models;
using Eureka.Utils;
using EmbedIO;
using System.Net;
using System.Text;

namespace Eureka.Services;

/// <summary>
/// Serves the current video's HLS files to the player: "/hls/&lt;path&gt;" is the file at &lt;path&gt;
/// inside the asset folder, laid out as VideoDownloadService saves it ("&lt;asset&gt;.m3u8",
/// "&lt;variant&gt;/&lt;asset&gt;.m3u8", "&lt;variant&gt;/&lt;segment&gt;.ts", "&lt;asset&gt;_&lt;lang&gt;.vtt").
/// Files come from the local cache; a media file missing there is fetched from the video storage,
/// sent on and cached in one pass.
/// </summary>
public class VideoProxyModule : WebModuleBase
{
    /// <summary>
    /// One shared client, so connections to the storage are pooled across segments.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly VideoPlayerViewModel _viewModel;

    public VideoProxyModule(string baseRoute, VideoPlayerViewModel viewModel)
        : base(baseRoute)
    {
        _viewModel = viewModel;
    }

    // Every request below the base route is answered here, if only with a 404.
    public override bool IsFinalHandler => true;

    protected override async Task OnRequestAsync(IHttpContext context)
    {
        if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
        {
            await SendTextAsync(context, HttpStatusCode.MethodNotAllowed, "Method not allowed.");
            return;
        }

        // The asset is read fresh on each request, so the files always belong to the video the
        // view model currently holds. Folders are lower-cased, as the download saves them.
        DrmVideo? drm = _viewModel.DrmVideo;
        string assetId = drm?.AssetId?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(assetId))
        {
            await SendTextAsync(context, HttpStatusCode.NotFound, "No video selected.");
            return;
        }

        string restPath = context.RequestedPath.TrimStart('/');

        // Backslashes and dot segments are refused outright; GetLocalPathAsync also refuses any
        // path that resolves outside the asset folder, or to the folder itself.
        if (restPath.Length == 0 || restPath.Contains('\\') || restPath.Split('/').Any(s => s is "" or "." or ".."))
        {
            AppLogger.Logger.Warn("[VideoProxy] Rejected path '{0}'", context.RequestedPath);
            await SendTextAsync(context, HttpStatusCode.BadRequest, "Invalid path.");
            return;
        }

        try
        {
            var (stream, length) = await FilesystemLocalVideoService.TryOpenReadAsync(assetId, restPath);
            if (stream != null)
            {
                await using (stream)
                {
                    context.Response.ContentType = GetContentType(restPath);
                    context.Response.ContentLength64 = length;
                    await stream.CopyToAsync(context.OpenResponseStream());
                }
                return;
            }

            // Remote playlists still carry the storage's key addresses, which only the download
            // rewrites to /videokey/, so playlists are served from the cache alone.
            if (IsPlaylist(restPath))
            {
                AppLogger.Logger.Warn("[VideoProxy] Playlist not in cache: {0}/{1}", assetId, restPath);
                await SendTextAsync(context, HttpStatusCode.NotFound, "Not found.");
                return;
            }

            await ServeFromStorageAsync(context, assetId, restPath);
        }
        catch (InvalidOperationException ex)
        {
            // GetLocalPathAsync refuses paths that leave the asset folder.
            AppLogger.Logger.Warn("[VideoProxy] Rejected path '{0}': {1}", context.RequestedPath, ex.Message);
            await SendTextAsync(context, HttpStatusCode.BadRequest, "Invalid path.");
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or HttpListenerException
            or TaskCanceledException or OperationCanceledException)
        {
            // The player abandoned the request (seek, quality switch, page closed).
        }
    }

    private static async Task ServeFromStorageAsync(IHttpContext context, string assetId, string restPath)
    {
        string url = GetRemoteAssetRoot(assetId) + restPath;
        HttpResponseMessage upstream;
        try
        {
            upstream = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        }
        catch (HttpRequestException ex)
        {
            // Offline or storage unreachable: the file is simply not available.
            AppLogger.Logger.Warn("[VideoProxy] Storage unreachable for {0}/{1}: {2}", assetId, restPath, ex.Message);
            await SendTextAsync(context, HttpStatusCode.NotFound, "Not found.");
            return;
        }

        using (upstream)
        {
            if (!upstream.IsSuccessStatusCode)
            {
                AppLogger.Logger.Warn("[VideoProxy] Storage answered {0} for {1}/{2}", (int)upstream.StatusCode, assetId, restPath);
                await SendTextAsync(context, upstream.StatusCode == HttpStatusCode.NotFound ? HttpStatusCode.NotFound : HttpStatusCode.BadGateway, "Not available.");
                return;
            }

            context.Response.ContentType = GetContentType(restPath);
            if (upstream.Content.Headers.ContentLength is long length)
            {
                context.Response.ContentLength64 = length;
            }

            await using var body = await upstream.Content.ReadAsStreamAsync();
            await FilesystemLocalVideoService.StreamToResponseAndCacheAsync(assetId, restPath, body, context.OpenResponseStream());
        }
    }

    /// <summary>
    /// The storage folder of one asset. Same address as VideoDownloadService uses for the download.
    /// </summary>
    private static string GetRemoteAssetRoot(string assetId) => $"{Config.AppConfig.VideoStorageUrl}{assetId}/";

    private static bool IsPlaylist(string path) => path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);

    private static string GetContentType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".m3u8" => "application/vnd.apple.mpegurl",
            ".ts" => "video/mp2t",
            ".vtt" => "text/vtt; charset=utf-8",
            _ => "application/octet-stream",
        };
    }

    private static async Task SendTextAsync(IHttpContext context, HttpStatusCode status, string text)
    {
        try
        {
            context.Response.StatusCode = (int)status;
            await context.SendStringAsync(text, "text/plain", Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or HttpListenerException)
        {
        }
    }
}
