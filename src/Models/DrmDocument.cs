using System.Text.RegularExpressions;

namespace Eureka.Models;

// Domain model. Called DrmDocument to avoid clash with Maui.
public class DrmDocument
{
    public Guid ContentId { get; set; }
    public Guid Key { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime Expiration { get; set; }
    public DateTime? LastAccessed { get; set; }
    public PrintMode PrintMode { get; set; }
    public string? PrintRange { get; set; }
    public int? PrintCopies { get; set; }

    /// <summary>
    /// Page numbers are 1-based, unlike zero-based indexes.
    /// </summary>
    public int Page { get; set; } // between 1 .. PageCount

    public PagePresentationMode PagePresentationMode { get; set; }
    public PageViewMode PageViewMode { get; set; }
    
    public bool UseOffline { get; set; }
    public double MaxDaysOffline { get; set; }
}

public class DocumentsResponse
{
    public IEnumerable<DrmDocument>? Content { get; set; }
    public string? Version { get; set; }
}

public class DrmVideo
{
    public long VideoId { get; set; }
    public string AssetId { get; set; } = string.Empty;
    public long VideoDbId { get; set; }
    public string SeminarTitle { get; set; } = string.Empty;
    public long SeminarId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Definition { get; set; } = string.Empty;

    /// <summary>
    /// Returns the Definition wrapped in a minimal HTML page with mobile-readable styling.
    /// For use in WebViews that require well-formed HTML rather than raw server fragments.
    /// </summary>
    public string DefinitionHtml => $$$"""
        <html><head><meta name='viewport' content='width=device-width,initial-scale=1'><style>body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;font-size:14px;line-height:1.5;margin:0;padding:0;background:transparent;}@media(prefers-color-scheme:dark){body{color:#E0E0E0;}a{color:#7EB8F7;}}@media(prefers-color-scheme:light){body{color:#222;}}ul,ol{padding-left:20px;}li{margin-bottom:4px;}p{margin:0 0 8px 0;}</style></head><body>{{{Definition}}}</body></html>
        """;

    /// <summary>
    /// Returns the Definition as plain text with all HTML tags stripped.
    /// </summary>
    public string DefinitionPlainText => Regex.Replace(Definition ?? "", "<.*?>", "").Trim();

    /// <summary>
    /// Returns the downloaded size in a human-readable format (e.g. "2.1 MB"),
    /// or an empty string if the video hasn't been downloaded yet.
    /// </summary>
    public string DownloadedSizeDisplay => DownloadedBytes.HasValue
        ? Services.VideoVariantEstimator.FormatBytes(DownloadedBytes.Value)
        : "";
    public string EncryptionKey { get; set; } = string.Empty;
    public DateTime Expiration { get; set; }
    public int DurationSeconds { get; set; }
    /// <summary>
    /// An hour or more shows its hours, so 3725 seconds displays as "1:02:05".
    /// </summary>
    public string DurationDisplay => TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    public int? VideoOrder { get; set; }
    public string? DownloadVariant { get; set; }
    public List<string> SubtitleLanguages { get; set; } = new();
    public long? DownloadedBytes { get; set; }
}

public class VideosResponse
{
    public IEnumerable<DrmVideo> Videos { get; set; } = Enumerable.Empty<DrmVideo>();
    public string Version { get; set; } = string.Empty;
}
