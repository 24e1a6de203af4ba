/*
 * Serves files embedded in an assembly over HTTP through EmbedIO. It turns the requested path into
 * a manifest resource name by changing slashes to dots and adding the configured prefix. A missing
 * resource gets a plain-text 404. A found one is streamed out with a content type chosen from its
 * extension, plus a Brotli Content-Encoding header for ".br" paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Routing;

public class EnhancedEmbeddedResourceModule : WebModuleBase
{
    private readonly Assembly _assembly;
    private readonly string _resourcePath;

    public EnhancedEmbeddedResourceModule(string baseRoute, Assembly assembly, string resourcePath)
        : base(baseRoute)
    {
        _assembly = assembly;
        // All trailing dots are trimmed and exactly one is added, so "App.wwwroot" and
        // "App.wwwroot.." both become "App.wwwroot.", and the path appends without a doubled or
        // missing separator.
        _resourcePath = resourcePath.TrimEnd('.') + ".";
    }

    // This module is a handler.
    public override bool IsFinalHandler => true;

    // Properly overrides the abstract method from WebModuleBase
    protected override async Task OnRequestAsync(IHttpContext context)
    {
        var path = context.RequestedPath.TrimStart('/');

        // Convert URL path to a resource name by replacing slashes with dots.
        var resourceName = _resourcePath + path.Replace('/', '.');

        // The lookup returns null when no resource has exactly this name, which leads to the 404
        // branch below.
        await using var stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            context.Response.StatusCode = 404;
            await context.SendStringAsync("Not found", "text/plain", Encoding.UTF8);
            return;
        }

        // Only the last extension is checked, so "app.js.br" resolves through ".br" to
        // application/octet-stream rather than a JavaScript type.
        context.Response.ContentType = GetMimeType(Path.GetFileName(path));

        // If this is a Brotli file ("app.js.br"), set the proper header.
        if (path.EndsWith(".br", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Content-Encoding"] = "br";
        }

        await using (var output = context.OpenResponseStream())
        {
            await stream.CopyToAsync(output);
            await output.FlushAsync();
        }
        context.Response.Close();
    }

    private string GetMimeType(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension switch
        {
            ".js" => "application/javascript",
            ".css" => "text/css",
            ".html" => "text/html",
            ".json" => "application/json",
            ".br" => "application/octet-stream",
            ".wasm" => "application/wasm",
            _ => "application/octet-stream",
        };
    }
}
