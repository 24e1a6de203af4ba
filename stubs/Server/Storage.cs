// Stand-in for the Eureka content server, written from the app's calls: the storage behind the
// addresses the eureka/* calls hand out. The app reaches these with a plain HttpClient and no
// token (FilesystemLocalDocumentService, FileSystemAnnotationsService), so each request is
// checked against the address's signature (UrlSigner).
//   GET /storage/docs/{user}/{contentId}.pdf                 the PDF (410 once the licence expired)
//   GET /storage/annotations/{user}/{contentId}.xfdf         the stored blob, or 404
//   PUT /storage/annotations/{user}/{contentId}.xfdf         stores the body; needs x-ms-blob-type: BlockBlob
namespace Eureka.Server;

public static class Storage
{
    public static void MapStorage(this WebApplication app)
    {
        app.MapGet("/storage/docs/{userId:int}/{contentId:guid}.pdf", GetDocument);
        app.MapGet("/storage/annotations/{userId:int}/{contentId:guid}.xfdf", GetAnnotations);
        app.MapPut("/storage/annotations/{userId:int}/{contentId:guid}.xfdf", PutAnnotations);
    }

    static IResult GetDocument(int userId, Guid contentId, HttpRequest request, DataStore store, UrlSigner signer)
    {
        string? bad = signer.Check(request, 'r');
        if (bad != null) return Api.Refuse(403, bad);

        // The licence is checked again at download time: it may have expired since the address was made.
        ServerData data = store.Load();
        UserRecord? user = data.Users.FirstOrDefault(u => u.Id == userId);
        if (user is null) return Api.Refuse(404, "No such user.");
        IResult? notHeld = Api.CheckHolding(data, user, contentId.ToString("D"), out _, out DocumentRecord? doc);
        if (notHeld != null) return notHeld;

        string path = store.PathInData(doc!.File);
        if (!File.Exists(path)) return Api.Refuse(404, $"The PDF of document {contentId} is missing on the server.");
        return Results.File(path, "application/pdf", fileDownloadName: null, enableRangeProcessing: true);
    }

    static IResult GetAnnotations(int userId, Guid contentId, HttpRequest request, HttpResponse response, DataStore store, UrlSigner signer)
    {
        string? bad = signer.Check(request, 'r');
        if (bad != null) return Api.Refuse(403, bad);

        string path = store.AnnotationBlobPath(userId, contentId);
        if (!File.Exists(path)) return Api.Refuse(404, "BlobNotFound: The specified blob does not exist.");
        response.Headers["x-ms-blob-type"] = "BlockBlob";
        // Read whole: a PUT may replace the file while it is being sent.
        return Results.Bytes(File.ReadAllBytes(path), "application/octet-stream");
    }

    static async Task<IResult> PutAnnotations(int userId, Guid contentId, HttpRequest request, DataStore store, UrlSigner signer)
    {
        string? bad = signer.Check(request, 'w');
        if (bad != null) return Api.Refuse(403, bad);
        // As Azure blob storage: a put without the blob type is refused.
        string blobType = request.Headers["x-ms-blob-type"].ToString();
        if (string.IsNullOrEmpty(blobType))
            return Api.Refuse(400, "MissingRequiredHeader: x-ms-blob-type");
        if (!string.Equals(blobType, "BlockBlob", StringComparison.Ordinal))
            return Api.Refuse(400, $"InvalidHeaderValue: x-ms-blob-type '{blobType}' (only BlockBlob is stored).");

        await store.WriteBlobAsync(store.AnnotationBlobPath(userId, contentId), request.Body, request.HttpContext.RequestAborted);
        return Results.StatusCode(StatusCodes.Status201Created);
    }
}
