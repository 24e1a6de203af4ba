// Stand-in for the EmbedIO library, written from the app's calls: serves an assembly's manifest
// resources named "<prefix>.<file name>".
using System.Reflection;

namespace EmbedIO.Files
{
    public static class EmbeddedResourcesExtensions
    {
        public static WebServer WithEmbeddedResources(this WebServer server, string baseRoute, Assembly assembly, string pathPrefix)
            => server.WithModule(new EmbeddedResourceModule(baseRoute, assembly, pathPrefix));
    }

    /// <summary>
    /// "/a/b.js" is looked up as "prefix.a.b.js", then as "prefix.b.js" (a flat resource folder).
    /// GET and HEAD only; a name with no resource goes on to the next module.
    /// </summary>
    internal sealed class EmbeddedResourceModule : WebModuleBase
    {
        private readonly Assembly _assembly;
        private readonly string _prefix;

        public EmbeddedResourceModule(string baseRoute, Assembly assembly, string pathPrefix)
            : base(baseRoute)
        {
            _assembly = assembly;
            _prefix = pathPrefix.TrimEnd('.') + ".";
        }

        public override bool IsFinalHandler => false;

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            var method = context.Request.HttpMethod;
            var isHead = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
            if (!isHead && !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)) return;

            var path = context.RequestedPath.Trim('/');
            if (path.Length == 0) return;
            var fileName = path[(path.LastIndexOf('/') + 1)..];

            await using var stream = _assembly.GetManifestResourceStream(_prefix + path.Replace('/', '.'))
                ?? _assembly.GetManifestResourceStream(_prefix + fileName);
            if (stream == null) return;

            ((HttpContextImpl)context).SetHandled();
            context.Response.ContentType = ContentTypeFor(fileName);
            context.Response.ContentLength64 = stream.Length;
            if (!isHead)
                await stream.CopyToAsync(context.OpenResponseStream()).ConfigureAwait(false);
        }

        private static string ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "application/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" or ".map" => "application/json; charset=utf-8",
            ".txt" => "text/plain; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".wasm" => "application/wasm",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream",
        };
    }
}
