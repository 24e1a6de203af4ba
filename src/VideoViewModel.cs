/// <summary>
/// Holds the DrmVideo for a view, defaulting to an empty instance.
/// </summary>
public class VideoViewModel
{
    public Eureka.Models.DrmVideo DrmVideo { get; set; } = new Eureka.Models.DrmVideo();
}
