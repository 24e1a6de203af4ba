namespace Eureka.Config;

/// <summary>
/// Static configuration values for the app.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Creates a new Uri on every read. The EUREKA_BASE_URL setting, when set, takes the place of
    /// the fixed address.
    /// </summary>
    public static Uri BaseUrl => new(Environment.GetEnvironmentVariable("EUREKA_BASE_URL") ?? "https://www.ebooks.example");

    /// <summary>
    /// The video storage root, ending in '/': the assets' folders lie below it. The
    /// EUREKA_VIDEO_STORAGE_URL setting, when set, takes the place of the fixed address.
    /// </summary>
    public static string VideoStorageUrl => (Environment.GetEnvironmentVariable("EUREKA_VIDEO_STORAGE_URL") ?? "https://media-storage.example/").TrimEnd('/') + "/";

    /// <summary>
    /// When set, overrides whether certificate pinning is enabled.
    /// </summary>
    public static bool? CertificatePinningOverride { get; set; }

    public static bool EnableCertificatePinning
    {
        get
        {
            if (CertificatePinningOverride.HasValue) return CertificatePinningOverride.Value;
            // An azurewebsites.net host turns pinning off unless the override is set.
            if (BaseUrl.Host.EndsWith("azurewebsites.net", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
