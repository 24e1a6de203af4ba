/*
 * Handles POSTs from the player page by reading a JSON VideoProgressRequest and storing it through
 * VideoPositionService. The video id never comes from the body; the data is keyed to whatever
 * video the view model holds when the POST arrives. The status code tells the page whether the
 * body was accepted.
 */
using System.Text.Json;
using EmbedIO;
using EmbedIO.Routing;
using EmbedIO.WebApi;
using Eureka.Utils;

namespace Eureka.Services
{
    public class VideoProgressController : WebApiController
    {
        private readonly VideoPlayerViewModel _viewModel;

        public VideoProgressController(VideoPlayerViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        [Route(HttpVerbs.Post, "/")]
        public async Task SaveProgressAsync()
        {
            var videoDbId = _viewModel.DrmVideo?.VideoDbId;
            // With no loaded video there is nothing to key the data to, so the handler answers 400
            // without reading the body.
            if (videoDbId is null)
            {
                HttpContext.Response.StatusCode = 400;
                return;
            }

            try
            {
                using var reader = new StreamReader(HttpContext.Request.InputStream);
                var body = await reader.ReadToEndAsync();
                // Malformed JSON throws JsonException, which reaches the generic catch and returns
                // 500; a literal "null" body deserializes to null and gets 400.
                var data = JsonSerializer.Deserialize<VideoProgressRequest>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (data is null)
                {
                    HttpContext.Response.StatusCode = 400;
                    return;
                }

                // An ended video clears its resume point instead of saving one near the end.
                if (data.Ended)
                    VideoPositionService.ClearPosition(videoDbId.Value);
                else
                    VideoPositionService.SavePosition(videoDbId.Value, data.PositionSeconds);

                // An empty string still reaches SaveSubtitleCode, which removes the stored code;
                // only an absent or null field leaves it unchanged.
                if (data.SubtitleCode is not null)
                    VideoPositionService.SaveSubtitleCode(data.SubtitleCode);

                if (data.PlaybackSpeed.HasValue)
                    VideoPositionService.SavePlaybackSpeed(data.PlaybackSpeed.Value);

                HttpContext.Response.StatusCode = 200;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException
                 or TaskCanceledException or OperationCanceledException)
            {
                // The page is mid-navigation away and the WebView aborted the request.
                // Server's fine; nothing to recover. Logging this would just
                // create noise without helping anyone.
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "[VideoProgress] Unexpected error");
                HttpContext.Response.StatusCode = 500;
            }
        }
    }
}
