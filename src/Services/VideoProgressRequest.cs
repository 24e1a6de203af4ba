/*
 * Shape of the progress POST body, bound case-insensitively from JSON by VideoProgressController.
 */
namespace Eureka.Services
{
    internal sealed class VideoProgressRequest
    {
        public double PositionSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public bool Ended { get; set; }
        public string? SubtitleCode { get; set; }
        public double? PlaybackSpeed { get; set; }
    }
}
