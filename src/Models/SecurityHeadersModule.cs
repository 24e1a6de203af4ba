/*
 * An EmbedIO module that runs ahead of the module serving content. It sets cross-origin isolation
 * headers and, for pre-compressed script paths, the content encoding and type.
 */
using EmbedIO;

namespace Eureka.Models;

/// <summary>
/// Adds cross-origin isolation headers to every response and marks pre-compressed
/// script files with the matching content encoding.
/// </summary>
public sealed class SecurityHeadersModule : WebModuleBase
{
    public SecurityHeadersModule(string baseRoute = "/") : base(baseRoute)
    {
    }

    /// <summary>
    /// Not being final lets the request pass on to later modules.
    /// </summary>
    public override bool IsFinalHandler => false;

    protected override Task OnRequestAsync(IHttpContext context)
    {
        context.Response.Headers["Cross-Origin-Opener-Policy"] = "same-origin";
        context.Response.Headers["Cross-Origin-Embedder-Policy"] = "require-corp";

        var path = context.Request.Url.LocalPath;
        // Matching is by substring, so a path such as app.br.js counts as Brotli; Brotli is
        // checked first, so a path with both markers gets br.
        if (path.Contains(".br.", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Content-Encoding"] = "br";
            context.Response.Headers["Content-Type"] = "application/javascript";
        }
        else if (path.Contains(".gz.", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers["Content-Encoding"] = "gzip";
            context.Response.Headers["Content-Type"] = "application/javascript";
        }

        // A false result marks the request as unhandled, so the next module answers it.
        return Task.FromResult(false);
    }
}
