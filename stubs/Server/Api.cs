// Stand-in for the Eureka content server, written from the app's calls: reading the bodies the app
// posts and answering the way ApiClientManager reads replies. A string reply is the raw body (the
// app trims the quotes of a JSON string); an int reply is the body text; any other reply is JSON.
// A refusal is a non-2xx status with a plain-text message, which the app shows or logs.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Eureka.Server;

public static class Api
{
    static readonly JsonSerializerOptions BodyOptions = new()
    {
        // licenseId and licenseID, token and Token: the app is not consistent, so names match in any case.
        PropertyNameCaseInsensitive = true,
    };

    static readonly JsonSerializerOptions ReplyOptions = new()
    {
        PropertyNamingPolicy = null,
        // Addresses must come back verbatim: no \u0026 for '&'.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The body as T, whatever content type the request names; a refusal when it is not T.</summary>
    public static async Task<(T? Body, IResult? Refusal)> ReadBody<T>(HttpRequest request) where T : class
    {
        try
        {
            T? body = await JsonSerializer.DeserializeAsync<T>(request.Body, BodyOptions, request.HttpContext.RequestAborted);
            return body is null ? (null, Refuse(400, "A JSON body is required.")) : (body, null);
        }
        catch (JsonException ex)
        {
            return (null, Refuse(400, "The body is not the JSON this call takes: " + ex.Message));
        }
    }

    /// <summary>
    /// The body, the data and the user its token (the install id sent at login) belongs to; a
    /// refusal instead when the body is not T or the token is unknown (401).
    /// </summary>
    public static async Task<(T Body, ServerData Data, UserRecord User, IResult? Refusal)> ReadAuthenticated<T>(
        HttpRequest request, DataStore store, Func<T, string?> token) where T : class
    {
        var (body, refusal) = await ReadBody<T>(request);
        if (refusal != null) return (null!, null!, null!, refusal);
        ServerData data = store.Load();
        UserRecord? user = Authenticate(store, data, token(body!));
        return (body!, data, user!, user is null ? Unauthorized() : null);
    }

    public static IResult JsonString(string value) =>
        Results.Text(JsonSerializer.Serialize(value, ReplyOptions), "application/json; charset=utf-8");

    public static IResult Number(int value) =>
        Results.Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture), "application/json; charset=utf-8");

    public static IResult Json(object value) => Results.Json(value, ReplyOptions);

    public static IResult Refuse(int status, string message) =>
        Results.Text(message, "text/plain; charset=utf-8", statusCode: status);

    public static IResult Unauthorized() =>
        Refuse(StatusCodes.Status401Unauthorized, "Your session is not valid. Please sign in again.");

    public static bool TryGuid(string? text, out Guid value) =>
        Guid.TryParse(text, out value) && value != Guid.Empty;

    /// <summary>The user a token (the install id sent at login) belongs to, or null.</summary>
    public static UserRecord? Authenticate(DataStore store, ServerData data, string? token)
    {
        if (!TryGuid(token, out Guid id)) return null;
        Session? session = store.FindSession(id);
        if (session is null) return null;
        // The user must still exist under the same email; removing a user from the data file ends
        // its sessions.
        return data.Users.FirstOrDefault(u => u.Id == session.UserId &&
                                              string.Equals(u.Email, session.Email, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>AppVersionHelper.Platform: 1 Windows, 2 Android, 3 MacOS, 4 iOS.</summary>
    public static string? PlatformName(int? platform) => platform switch
    {
        1 => "Windows",
        2 => "Android",
        3 => "MacOS",
        4 => "iOS",
        _ => null,
    };

    public static string? VersionFor(ServerData data, int? platform)
    {
        string? name = PlatformName(platform);
        if (name is null) return null;
        return data.AppVersions.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    /// <summary>
    /// The licence check every per-document call makes: 404 when the user holds no such document
    /// (the app then refreshes its list), 410 when the licence has expired ("no longer available").
    /// </summary>
    public static IResult? CheckHolding(ServerData data, UserRecord user, string? licenseId,
                                        out DocumentHolding? holding, out DocumentRecord? document)
    {
        holding = null;
        document = null;
        if (!TryGuid(licenseId, out Guid contentId))
            return Refuse(400, "A document id (licenseId) is required.");
        holding = user.Documents.FirstOrDefault(h => h.ContentId == contentId);
        document = data.Documents.FirstOrDefault(d => d.ContentId == contentId);
        if (holding is null || document is null)
            return Refuse(404, $"Document {contentId} is not licensed to this user.");
        if (holding.Expiration < DateTime.UtcNow)
            return Refuse(410, $"The licence for document {contentId} expired on {holding.Expiration:yyyy-MM-dd}.");
        return null;
    }
}
