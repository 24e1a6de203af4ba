/*
 * EmbedIO Web API controller that serves the video player page at the root route. It reads an
 * embedded HTML resource and injects a script that sets window.EurekaVideo to JSON built from the
 * view model's current video and resume state. The result is sent as text/html. When no video is
 * selected or the resource is missing, it answers with a plain-text 404 instead.
 */
using Eureka.Models;
using Eureka.Utils;
using EmbedIO;
using EmbedIO.WebApi;
using EmbedIO.Routing;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Eureka.Services;

public class VideoController : WebApiController
{
    private readonly VideoPlayerViewModel _viewModel;

    public VideoController(VideoPlayerViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    [Route(HttpVerbs.Get, "/")]
    public async Task ServeVideoPlayer()
    {
        DrmVideo? drm = _viewModel.DrmVideo;

        if (drm is null)
        {
            HttpContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await HttpContext.SendStringAsync("No video selected.", "text/plain", Encoding.UTF8);
            return;
        }

        // The name must match the embedded resource's manifest name exactly, or the stream below
        // is null.
        string resourceName = "Eureka.wwwroot.video-player.html";
        var assembly = Assembly.GetExecutingAssembly();

        await using var stream = assembly.GetManifestResourceStream(resourceName);

        if (stream is null)
        {
            AppLogger.Logger.Error("[VideoController] Missing embedded resource: {0}", resourceName);
            HttpContext.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await HttpContext.SendStringAsync("HTML file not found.", "text/plain", Encoding.UTF8);
            return;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        string htmlContent = reader.ReadToEnd();

        // System.Text.Json keeps these anonymous property names as written, so the page reads keys
        // such as videoId and assetId. A null AssetId becomes an empty string before it is
        // lowercased.
        var config = new
        {
            videoId = drm.VideoDbId,
            assetId = (drm.AssetId ?? string.Empty).ToLowerInvariant(),
            startTime = _viewModel.ResumePositionSeconds,
            subtitleLanguage = _viewModel.ResumeSubtitleCode,
            subtitleLanguages = drm.SubtitleLanguages,
            playbackSpeed = _viewModel.ResumePlaybackSpeed,
            title = drm.Title ?? string.Empty,
            seminarTitle = drm.SeminarTitle ?? string.Empty
        };

        var configScript =
            $"<script>window.EurekaVideo = {JsonSerializer.Serialize(config)};</script>";

        string rendered;
        // Every occurrence of the marker is replaced. Without a marker, the script goes before the
        // closing head tag, and if neither is present the page is sent without any configuration.
        if (htmlContent.Contains("<!--EUREKA_VIDEO_CONFIG-->"))
        {
            rendered = htmlContent.Replace("<!--EUREKA_VIDEO_CONFIG-->", configScript);
        }
        else
        {
            rendered = htmlContent.Replace("</head>", configScript + "</head>");
        }

        // Prevent the WebView2 HTTP cache from serving a stale version of this page.
        HttpContext.Response.Headers["Cache-Control"] = "no-store";

        // Swallow errors from a client that abandoned the request while the page
        // is being written to the response.
        try
        {
            await HttpContext.SendStringAsync(rendered, "text/html", Encoding.UTF8);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (TaskCanceledException) { }
        catch (OperationCanceledException) { }
    }
}
