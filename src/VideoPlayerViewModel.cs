using Eureka.Models;

/// <summary>
/// Carries the video plus the state to restore when playback resumes.
/// </summary>
public class VideoPlayerViewModel
{
    // The DRM-based video containing all necessary information.
    public DrmVideo DrmVideo { get; set; } = new DrmVideo();
    // The position, in seconds, from which playback should resume.
    public double ResumePositionSeconds { get; set; }
    // The playback speed used when resuming playback.
    public double ResumePlaybackSpeed { get; set; } = 1.0;
    // (Optional) The subtitle language code that should be pre-selected.
    public string ResumeSubtitleCode { get; set; }
}
