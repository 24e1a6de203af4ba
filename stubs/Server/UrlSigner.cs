// Stand-in for the Eureka content server, written from the app's calls: the signed addresses it
// hands out (document download, annotation blob read and write). Like a storage SAS, an address
// carries its permission, its expiry and an HMAC, and the storage routes check them. The app
// fetches these addresses with a plain HttpClient and no token, so the signature is the only key.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Eureka.Server;

public sealed class UrlSigner(byte[] secret)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// An absolute address on this server, built from the request's own scheme, host and port, so
    /// it points back here whatever address the app was given.
    /// </summary>
    public string Create(HttpRequest request, string path, string permissions)
    {
        string fullPath = request.PathBase.Add(path).Value!;
        long expires = DateTimeOffset.UtcNow.Add(Lifetime).ToUnixTimeSeconds();
        string sig = Sign(permissions, fullPath, expires);
        return $"{request.Scheme}://{request.Host}{fullPath}?sp={permissions}&se={expires.ToString(CultureInfo.InvariantCulture)}&sig={sig}";
    }

    /// <summary>Null when the request's address is genuine, unexpired and grants the permission; else why not.</summary>
    public string? Check(HttpRequest request, char permission)
    {
        string? sp = request.Query["sp"];
        string? se = request.Query["se"];
        string? sig = request.Query["sig"];
        if (string.IsNullOrEmpty(sp) || string.IsNullOrEmpty(se) || string.IsNullOrEmpty(sig))
            return "The address is not signed.";
        if (!long.TryParse(se, NumberStyles.None, CultureInfo.InvariantCulture, out long expires))
            return "The address has a malformed expiry.";
        string fullPath = request.PathBase.Add(request.Path).Value!;
        byte[] expected = Encoding.ASCII.GetBytes(Sign(sp, fullPath, expires));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(sig)))
            return "The signature does not match.";
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires)
            return "The address has expired.";
        if (!sp.Contains(permission))
            return $"The address does not grant '{permission}'.";
        return null;
    }

    string Sign(string permissions, string path, long expires)
    {
        byte[] mac = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes($"{permissions}\n{path}\n{expires.ToString(CultureInfo.InvariantCulture)}"));
        return Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
