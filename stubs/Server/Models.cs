// Stand-in for the Eureka content server, written from the app's calls: the shapes of its data
// file, of the request bodies the app sends (Services/Http*Service.cs, HttpAppErrorListener) and of
// the replies the app parses with Newtonsoft (Models/DrmDocument.cs, Models/IsPrinterAllowedResponse.cs).
using System.Text.Json;

namespace Eureka.Server;

// ---- The data file (data/eureka.json) ----

public enum PrintMode { None, NumberOfPages, PrintRange }

public sealed class ServerData
{
    /// <summary>Keyed by platform name: Windows, Android, MacOS, iOS (AppVersionHelper.Platform 1..4).</summary>
    public Dictionary<string, string> AppVersions { get; set; } = new();
    public PrinterRules PrinterRules { get; set; } = new();
    public List<DocumentRecord> Documents { get; set; } = new();
    public List<VideoRecord> Videos { get; set; } = new();
    public List<UserRecord> Users { get; set; } = new();
}

public sealed class PrinterRules
{
    public List<string> RefusedNameContains { get; set; } = new();
    public List<string> RefusedDriverContains { get; set; } = new();
    public List<string> RefusedPorts { get; set; } = new();
    public string? Reason { get; set; }
}

public sealed class DocumentRecord
{
    public Guid ContentId { get; set; }
    public Guid Key { get; set; }
    public string Title { get; set; } = "";
    /// <summary>PDF path relative to the data folder.</summary>
    public string File { get; set; } = "";
    public PrintMode PrintMode { get; set; }
    public string? PrintRange { get; set; }
    public int? PrintCopies { get; set; }
    public int Page { get; set; } = 1;
    public int PagePresentationMode { get; set; } = 2;
    public int PageViewMode { get; set; } = 1;
    public bool UseOffline { get; set; } = true;
    public double MaxDaysOffline { get; set; } = 14;
}

public sealed class VideoRecord
{
    public long VideoDbId { get; set; }
    public long VideoId { get; set; }
    public string AssetId { get; set; } = "";
    public long SeminarId { get; set; }
    public string SeminarTitle { get; set; } = "";
    public string Title { get; set; } = "";
    public string Definition { get; set; } = "";
    public string EncryptionKey { get; set; } = "";
    public int DurationSeconds { get; set; }
    public int? VideoOrder { get; set; }
    public List<string> SubtitleLanguages { get; set; } = new();
}

public sealed class UserRecord
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Company.AllCompanies id the user signs in under (LoginRequest.Company).</summary>
    public int? Company { get; set; }
    public string? Name { get; set; }
    public List<DocumentHolding> Documents { get; set; } = new();
    public List<VideoHolding> Videos { get; set; } = new();
}

public sealed class DocumentHolding
{
    public Guid ContentId { get; set; }
    public DateTime Expiration { get; set; }
}

public sealed class VideoHolding
{
    public long VideoDbId { get; set; }
    public DateTime Expiration { get; set; }
}

// ---- Request bodies, as the app's Newtonsoft serializer writes them ----

/// <summary>LoginRequest: {"Id","Login","Password","Company"}. Id is the install id; it becomes the token.</summary>
public sealed class LoginBody
{
    public string? Id { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
    public int? Company { get; set; }
}

/// <summary>GetDrmContentByMobileUserV2 and GetDrmVideosByMobileUser: {token, platform}.</summary>
public sealed class ListBody
{
    public string? Token { get; set; }
    public int? Platform { get; set; }
}

/// <summary>GetDrmDownloadUrl, GetAnnotationDownloadURL, GetAnnotationUploadURL: {token, licenseId, platform, appVersion}.</summary>
public sealed class UrlBody
{
    public string? Token { get; set; }
    public string? LicenseId { get; set; }
    public int? Platform { get; set; }
    public string? AppVersion { get; set; }
}

/// <summary>GetCopiesPrintedCount, GetPrintedPageCount: {userInstallID, licenseID}.</summary>
public sealed class CountBody
{
    public string? UserInstallID { get; set; }
    public string? LicenseId { get; set; }
}

/// <summary>RecordPrintJob. userPlatform is the app's DeviceInfo.Platform by name ("WinUI").</summary>
public sealed class PrintJobBody
{
    public string? UserInstallID { get; set; }
    public string? LicenseId { get; set; }
    public string? Pages { get; set; }
    public int? PageCount { get; set; }
    public JsonElement? UserPlatform { get; set; }
    public string? PrinterDescription { get; set; }
    public string? PrinterDriver { get; set; }
    public string? PrinterName { get; set; }
    public string? PrinterPort { get; set; }
}

/// <summary>ValidatePrinter: {userInstallID, userPlatform, printerDescription, printerDriver, printerName, printerPort}.</summary>
public sealed class ValidatePrinterBody
{
    public string? UserInstallID { get; set; }
    public JsonElement? UserPlatform { get; set; }
    public string? PrinterDescription { get; set; }
    public string? PrinterDriver { get; set; }
    public string? PrinterName { get; set; }
    public string? PrinterPort { get; set; }
}

/// <summary>One item of the RecordFeedback array: {token, documentId, docPage, feedback}.</summary>
public sealed class FeedbackItemBody
{
    public string? Token { get; set; }
    public string? DocumentId { get; set; }
    public int? DocPage { get; set; }
    public string? Feedback { get; set; }
}

/// <summary>RecordCrashReport (HttpAppErrorListener): sent without a token.</summary>
public sealed class CrashReportBody
{
    public string? Caller { get; set; }
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? Exception { get; set; }
    public string? StackTrace { get; set; }
}

// ---- Replies, named as the app's models (Models/DrmDocument.cs) ----

public sealed class DrmDocumentReply
{
    public Guid ContentId { get; set; }
    public Guid Key { get; set; }
    public string Title { get; set; } = "";
    public DateTime Expiration { get; set; }
    public DateTime? LastAccessed { get; set; }
    public int PrintMode { get; set; }
    public string? PrintRange { get; set; }
    public int? PrintCopies { get; set; }
    public int Page { get; set; }
    public int PagePresentationMode { get; set; }
    public int PageViewMode { get; set; }
    public bool UseOffline { get; set; }
    public double MaxDaysOffline { get; set; }
}

public sealed class DocumentsReply
{
    public List<DrmDocumentReply> Content { get; set; } = new();
    public string Version { get; set; } = "";
}

public sealed class DrmVideoReply
{
    public long VideoId { get; set; }
    public string AssetId { get; set; } = "";
    public long VideoDbId { get; set; }
    public string SeminarTitle { get; set; } = "";
    public long SeminarId { get; set; }
    public string Title { get; set; } = "";
    public string Definition { get; set; } = "";
    public string EncryptionKey { get; set; } = "";
    public DateTime Expiration { get; set; }
    public int DurationSeconds { get; set; }
    public int? VideoOrder { get; set; }
    public List<string> SubtitleLanguages { get; set; } = new();
}

public sealed class VideosReply
{
    public List<DrmVideoReply> Videos { get; set; } = new();
    public string Version { get; set; } = "";
}

public sealed class IsPrinterAllowedReply
{
    public bool IsAllowed { get; set; }
    public string? Reason { get; set; }
}

// ---- What the server writes ----

public sealed class Session
{
    public int UserId { get; set; }
    public string Email { get; set; } = "";
    public DateTime IssuedUtc { get; set; }
}

public sealed class PrintJobRecord
{
    public DateTime RecordedUtc { get; set; }
    public int UserId { get; set; }
    public string Token { get; set; } = "";
    public Guid ContentId { get; set; }
    public string? Pages { get; set; }
    public int PageCount { get; set; }
    public JsonElement? UserPlatform { get; set; }
    public string? PrinterName { get; set; }
    public string? PrinterDescription { get; set; }
    public string? PrinterDriver { get; set; }
    public string? PrinterPort { get; set; }
}
