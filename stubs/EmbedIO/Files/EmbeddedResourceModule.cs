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
    /// "/a/b.js" is looked up as "prefix.a.b.js". GET only; a name with no resource goes on to the
    /// next module.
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
            if (!string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase)) return;

            var path = context.RequestedPath.Trim('/');
            if (path.Length == 0) return;

            await using var stream = _assembly.GetManifestResourceStream(_prefix + path.Replace('/', '.'));
            if (stream == null) return;

            ((HttpContextImpl)context).SetHandled();
            context.Response.ContentType = ContentTypeFor(path);
            context.Response.ContentLength64 = stream.Length;
            await stream.CopyToAsync(context.OpenResponseStream()).ConfigureAwait(false);
        }

        private static string ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream",
        };
    }
}
