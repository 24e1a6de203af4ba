// Stand-in for the Eureka content server, written from the app's calls: the eureka/* endpoints.
// Every call but login, GetCertificate and RecordCrashReport carries the install id the app sent
// at login, as "token" or "userInstallID"; an unknown one is refused with 401.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Eureka.Server;

public static class EurekaApi
{
    /// <summary>
    /// GetCertificate: the app base64-decodes this and, under TLS, pins the server certificate's
    /// DER bytes to it. Over plain http pinning never runs, so any well-formed certificate does;
    /// this one is made once per run.
    /// </summary>
    static readonly Lazy<string> CertificateBase64 = new(() =>
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Eureka content server stand-in", key, HashAlgorithmName.SHA256);
        using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return Convert.ToBase64String(cert.RawData);
    });

    public static void MapEurekaApi(this WebApplication app)
    {
        RouteGroupBuilder api = app.MapGroup("/eureka");

        api.MapGet("/GetCertificate", () => Api.JsonString(CertificateBase64.Value));
        api.MapPost("/login", Login);
        api.MapPost("/GetDrmContentByMobileUserV2", GetDocuments);
        api.MapPost("/GetDrmVideosByMobileUser", GetVideos);
        api.MapPost("/GetDrmDownloadUrl", GetDocumentUrl);
        api.MapPost("/GetAnnotationDownloadURL", (HttpRequest r, DataStore s, UrlSigner u) => GetAnnotationUrl(r, s, u, "r"));
        api.MapPost("/GetAnnotationUploadURL", (HttpRequest r, DataStore s, UrlSigner u) => GetAnnotationUrl(r, s, u, "w"));
        api.MapPost("/GetCopiesPrintedCount", (HttpRequest r, DataStore s) => GetPrintedCount(r, s, copies: true));
        api.MapPost("/GetPrintedPageCount", (HttpRequest r, DataStore s) => GetPrintedCount(r, s, copies: false));
        api.MapPost("/RecordPrintJob", RecordPrintJob);
        api.MapPost("/ValidatePrinter", ValidatePrinter);
        api.MapPost("/RecordFeedback", RecordFeedback);
        api.MapPost("/RecordCrashReport", RecordCrashReport);
    }

    /// <summary>
    /// Body LoginRequest {Id, Login, Password, Company}. The email (any case), the company and the
    /// password must all match a user; otherwise 401 "Invalid Credentials", the text HttpAuthService
    /// turns into "Unrecognized email or password". On success the install id Id becomes the token
    /// of the later calls, and is the reply.
    /// </summary>
    static async Task<IResult> Login(HttpRequest request, DataStore store)
    {
        var (body, refusal) = await Api.ReadBody<LoginBody>(request);
        if (refusal != null) return refusal;
        if (!Api.TryGuid(body!.Id, out Guid installId))
            return Api.Refuse(400, "An install id (Id) is required.");

        ServerData data = store.Load();
        string email = (body.Login ?? "").Trim();
        UserRecord? user = data.Users.FirstOrDefault(u =>
            string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) &&
            u.Company == body.Company &&
            !string.IsNullOrEmpty(body.Password) &&
            CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(u.Password),
                System.Text.Encoding.UTF8.GetBytes(body.Password)));
        if (user is null)
            return Api.Refuse(StatusCodes.Status401Unauthorized, "Invalid Credentials");

        store.SaveSession(installId, user);
        return Api.JsonString(DataStore.TokenKey(installId));
    }

    /// <summary>
    /// Body {token, platform}. Reply DocumentsResponse {Content: DrmDocument[], Version}: the
    /// documents the user holds whose licence has not expired, and the server's app version for
    /// that platform (the app opens UpdatePage when it differs from its own).
    /// </summary>
    static async Task<IResult> GetDocuments(HttpRequest request, DataStore store)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<ListBody>(request, store, b => b.Token);
        if (refusal != null) return refusal;
        string? version = Api.VersionFor(data, body.Platform);
        if (version is null) return Api.Refuse(400, $"Unknown platform {body.Platform}.");

        DateTime now = DateTime.UtcNow;
        var reply = new DocumentsReply { Version = version };
        foreach (DocumentHolding holding in user.Documents.Where(h => h.Expiration >= now))
        {
            DocumentRecord? doc = data.Documents.FirstOrDefault(d => d.ContentId == holding.ContentId);
            if (doc is null) continue;
            reply.Content.Add(new DrmDocumentReply
            {
                ContentId = doc.ContentId,
                Key = doc.Key,
                Title = doc.Title,
                Expiration = holding.Expiration,
                LastAccessed = store.GetLastAccessed(user.Id, doc.ContentId),
                PrintMode = (int)doc.PrintMode,
                PrintRange = doc.PrintRange,
                PrintCopies = doc.PrintCopies,
                Page = doc.Page,
                PagePresentationMode = doc.PagePresentationMode,
                PageViewMode = doc.PageViewMode,
                UseOffline = doc.UseOffline,
                MaxDaysOffline = doc.MaxDaysOffline,
            });
        }
        return Api.Json(reply);
    }

    /// <summary>
    /// Body {token, platform}. Reply VideosResponse {Videos: DrmVideo[], Version}: the videos the
    /// user holds whose licence has not expired (metadata only; the media is elsewhere).
    /// </summary>
    static async Task<IResult> GetVideos(HttpRequest request, DataStore store)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<ListBody>(request, store, b => b.Token);
        if (refusal != null) return refusal;
        string? version = Api.VersionFor(data, body.Platform);
        if (version is null) return Api.Refuse(400, $"Unknown platform {body.Platform}.");

        DateTime now = DateTime.UtcNow;
        var reply = new VideosReply { Version = version };
        foreach (VideoHolding holding in user.Videos.Where(h => h.Expiration >= now))
        {
            VideoRecord? v = data.Videos.FirstOrDefault(x => x.VideoDbId == holding.VideoDbId);
            if (v is null) continue;
            reply.Videos.Add(new DrmVideoReply
            {
                VideoId = v.VideoId,
                AssetId = v.AssetId,
                VideoDbId = v.VideoDbId,
                SeminarTitle = v.SeminarTitle,
                SeminarId = v.SeminarId,
                Title = v.Title,
                Definition = v.Definition,
                EncryptionKey = v.EncryptionKey,
                Expiration = holding.Expiration,
                DurationSeconds = v.DurationSeconds,
                VideoOrder = v.VideoOrder,
                SubtitleLanguages = v.SubtitleLanguages,
            });
        }
        return Api.Json(reply);
    }

    /// <summary>
    /// Body {token, licenseId, platform, appVersion}. Reply: a JSON string, the signed address of
    /// the PDF on this server. 404 when not held, 410 when the licence has expired. Records the
    /// access (DrmDocument.LastAccessed).
    /// </summary>
    static async Task<IResult> GetDocumentUrl(HttpRequest request, DataStore store, UrlSigner signer)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<UrlBody>(request, store, b => b.Token);
        if (refusal != null) return refusal;
        IResult? notHeld = Api.CheckHolding(data, user, body.LicenseId, out _, out DocumentRecord? doc);
        if (notHeld != null) return notHeld;

        store.SetLastAccessed(user.Id, doc!.ContentId, DateTime.UtcNow);
        string path = $"/storage/docs/{user.Id.ToString(CultureInfo.InvariantCulture)}/{doc.ContentId:D}.pdf";
        return Api.JsonString(signer.Create(request, path, "r"));
    }

    /// <summary>
    /// Body {token, licenseId, platform, appVersion}. Reply: a JSON string, the signed address of
    /// this user's annotation blob for the document, readable ("r", GET: blob or 404) or writable
    /// ("w", PUT with x-ms-blob-type: BlockBlob).
    /// </summary>
    static async Task<IResult> GetAnnotationUrl(HttpRequest request, DataStore store, UrlSigner signer, string permission)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<UrlBody>(request, store, b => b.Token);
        if (refusal != null) return refusal;
        IResult? notHeld = Api.CheckHolding(data, user, body.LicenseId, out _, out DocumentRecord? doc);
        if (notHeld != null) return notHeld;

        string path = $"/storage/annotations/{user.Id.ToString(CultureInfo.InvariantCulture)}/{doc!.ContentId:D}.xfdf";
        return Api.JsonString(signer.Create(request, path, permission));
    }

    /// <summary>
    /// Body {userInstallID, licenseID}. Reply: a number, from the print jobs recorded for this user
    /// and document: copies = the number of jobs, pages = the sum of their page counts.
    /// </summary>
    static async Task<IResult> GetPrintedCount(HttpRequest request, DataStore store, bool copies)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<CountBody>(request, store, b => b.UserInstallID);
        if (refusal != null) return refusal;
        IResult? notHeld = Api.CheckHolding(data, user, body.LicenseId, out _, out DocumentRecord? doc);
        if (notHeld != null) return notHeld;

        List<PrintJobRecord> jobs = store.PrintJobs(user.Id, doc!.ContentId);
        return Api.Number(copies ? jobs.Count : jobs.Sum(j => j.PageCount));
    }

    /// <summary>
    /// Body {userInstallID, licenseID, pages "start-end", pageCount, userPlatform, printer*}.
    /// Records one job (one copy of pageCount pages); the page count must agree with the range.
    /// 403 when the document may not be printed at all (PrintMode None). Reply: a JSON string.
    /// </summary>
    static async Task<IResult> RecordPrintJob(HttpRequest request, DataStore store)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<PrintJobBody>(request, store, b => b.UserInstallID);
        if (refusal != null) return refusal;
        IResult? notHeld = Api.CheckHolding(data, user, body.LicenseId, out _, out DocumentRecord? doc);
        if (notHeld != null) return notHeld;
        if (doc!.PrintMode == PrintMode.None)
            return Api.Refuse(403, "Printing is not allowed for this document.");

        if (!TryParseRange(body.Pages, out int start, out int end))
            return Api.Refuse(400, $"pages must be a range \"start-end\" of page numbers, not \"{body.Pages}\".");
        int pageCount = end - start + 1;
        if (body.PageCount is int sent && sent != pageCount)
            return Api.Refuse(400, $"pageCount {sent} does not match pages \"{body.Pages}\" ({pageCount} pages).");

        store.AddPrintJob(new PrintJobRecord
        {
            RecordedUtc = DateTime.UtcNow,
            UserId = user.Id,
            Token = body.UserInstallID!,
            ContentId = doc.ContentId,
            Pages = $"{start}-{end}",
            PageCount = pageCount,
            UserPlatform = body.UserPlatform,
            PrinterName = body.PrinterName,
            PrinterDescription = body.PrinterDescription,
            PrinterDriver = body.PrinterDriver,
            PrinterPort = body.PrinterPort,
        });
        return Api.JsonString("Recorded");
    }

    static bool TryParseRange(string? text, out int start, out int end)
    {
        start = end = 0;
        string[] parts = (text ?? "").Split('-', StringSplitOptions.TrimEntries);
        return parts.Length == 2 &&
               int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out start) &&
               int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out end) &&
               start >= 1 && end >= start;
    }

    /// <summary>
    /// Body {userInstallID, userPlatform, printerDescription, printerDriver, printerName,
    /// printerPort}. Reply IsPrinterAllowedResponse {IsAllowed, Reason}, from the data file's
    /// PrinterRules: refused when the name or driver contains, or the port equals, a listed value.
    /// </summary>
    static async Task<IResult> ValidatePrinter(HttpRequest request, DataStore store)
    {
        var (body, data, user, refusal) = await Api.ReadAuthenticated<ValidatePrinterBody>(request, store, b => b.UserInstallID);
        if (refusal != null) return refusal;
        if (string.IsNullOrWhiteSpace(body.PrinterName))
            return Api.Refuse(400, "printerName is required.");

        PrinterRules rules = data.PrinterRules;
        string? match =
            Find(body.PrinterName, rules.RefusedNameContains, contains: true, "name") ??
            Find(body.PrinterDriver, rules.RefusedDriverContains, contains: true, "driver") ??
            Find(body.PrinterPort, rules.RefusedPorts, contains: false, "port");
        return Api.Json(match is null
            ? new IsPrinterAllowedReply { IsAllowed = true, Reason = null }
            : new IsPrinterAllowedReply { IsAllowed = false, Reason = $"{rules.Reason ?? "This printer is not allowed."} ({match})".Trim() });

        static string? Find(string? value, List<string> refused, bool contains, string what)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string v = value.Trim();
            string? hit = refused.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r) &&
                (contains ? v.Contains(r.Trim(), StringComparison.OrdinalIgnoreCase)
                          : string.Equals(v, r.Trim(), StringComparison.OrdinalIgnoreCase)));
            return hit is null ? null : $"printer {what} \"{v}\" is refused";
        }
    }

    /// <summary>
    /// Body: an array of {token, documentId, docPage, feedback}. Every item must carry a valid
    /// token, a document the user holds, a page from 1 and some text; then all are appended to
    /// feedback.jsonl. Reply: a JSON string.
    /// </summary>
    static async Task<IResult> RecordFeedback(HttpRequest request, DataStore store)
    {
        var (items, refusal) = await Api.ReadBody<List<FeedbackItemBody>>(request);
        if (refusal != null) return refusal;
        if (items!.Count == 0) return Api.Refuse(400, "No feedback items.");

        ServerData data = store.Load();
        var accepted = new List<object>();
        DateTime now = DateTime.UtcNow;
        foreach (FeedbackItemBody item in items)
        {
            UserRecord? user = Api.Authenticate(store, data, item.Token);
            if (user is null) return Api.Unauthorized();
            IResult? notHeld = Api.CheckHolding(data, user, item.DocumentId, out _, out DocumentRecord? doc);
            if (notHeld != null) return notHeld;
            if (item.DocPage is not int page || page < 1)
                return Api.Refuse(400, "docPage must be a page number from 1.");
            if (string.IsNullOrWhiteSpace(item.Feedback))
                return Api.Refuse(400, "feedback text is required.");
            accepted.Add(new
            {
                RecordedUtc = now,
                UserId = user.Id,
                user.Email,
                doc!.ContentId,
                DocumentTitle = doc.Title,
                Page = page,
                Feedback = item.Feedback,
            });
        }
        foreach (object entry in accepted) store.AddFeedback(entry);
        return Api.JsonString($"Recorded {accepted.Count}");
    }

    /// <summary>
    /// Body {Caller, ExceptionType, ExceptionMessage, Exception, StackTrace}, sent without a token.
    /// Appended to crash-reports.jsonl. Reply: a JSON string.
    /// </summary>
    static async Task<IResult> RecordCrashReport(HttpRequest request, DataStore store)
    {
        var (body, refusal) = await Api.ReadBody<CrashReportBody>(request);
        if (refusal != null) return refusal;
        if (string.IsNullOrWhiteSpace(body!.ExceptionType) && string.IsNullOrWhiteSpace(body.Exception))
            return Api.Refuse(400, "ExceptionType or Exception is required.");

        store.AddCrashReport(new
        {
            RecordedUtc = DateTime.UtcNow,
            RemoteAddress = request.HttpContext.Connection.RemoteIpAddress?.ToString(),
            body.Caller,
            body.ExceptionType,
            body.ExceptionMessage,
            body.Exception,
            body.StackTrace,
        });
        return Api.JsonString("Recorded");
    }
}
