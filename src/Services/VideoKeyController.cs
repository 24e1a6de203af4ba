using Eureka.Models;
using Eureka.Utils;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using System.Net;
using System.Text;

namespace Eureka.Services;

/// <summary>
/// Answers the player's AES-128 key requests. Saved playlists carry key addresses of the form
/// "/videokey/&lt;key name&gt;" (see VideoDownloadService.RewritePlaylist); whatever the name, the
/// answer is the key of the video the view model currently holds.
/// </summary>
public class VideoKeyController : WebApiController
{
    /// <summary>
    /// HLS AES-128 keys are 16 raw bytes.
    /// </summary>
    private const int KeyLength = 16;

    private readonly VideoPlayerViewModel _viewModel;

    public VideoKeyController(VideoPlayerViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    [Route(HttpVerbs.Get, "/{keyName}")]
    public async Task GetKeyAsync(string keyName)
    {
        // The video is read fresh on each request, like the player page, so the key always
        // belongs to the video being played.
        DrmVideo? drm = _viewModel.DrmVideo;
        string encoded = drm?.EncryptionKey;

        if (drm is null || string.IsNullOrWhiteSpace(encoded))
        {
            AppLogger.Logger.Warn("[VideoKey] No key for request '{0}' (video {1}).", keyName, drm?.VideoDbId);
            HttpContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await HttpContext.SendStringAsync("No key available.", "text/plain", Encoding.UTF8);
            return;
        }

        // The server sends the key as a JSON string holding the base64 form of its 16 bytes.
        byte[] key;
        try
        {
            key = Convert.FromBase64String(encoded.Trim());
        }
        catch (FormatException)
        {
            key = null;
        }

        if (key is null || key.Length != KeyLength)
        {
            // The key itself is never logged.
            AppLogger.Logger.Error("[VideoKey] EncryptionKey of video {0} is not a base64 16-byte key.", drm.VideoDbId);
            HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            await HttpContext.SendStringAsync("Invalid key.", "text/plain", Encoding.UTF8);
            return;
        }

        HttpContext.Response.Headers["Cache-Control"] = "no-store";
        HttpContext.Response.ContentType = "application/octet-stream";
        HttpContext.Response.ContentLength64 = key.Length;

        // Swallow errors from a player that abandoned the request (seek, page closed).
        try
        {
            await HttpContext.OpenResponseStream().WriteAsync(key);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (HttpListenerException) { }
    }
}
