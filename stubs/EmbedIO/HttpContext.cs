// Stand-in for the EmbedIO library, written from the app's calls: the request context handed to
// modules and controllers, wrapping one System.Net.HttpListenerContext.
using System.Net;
using System.Text;

namespace EmbedIO
{
    /// <summary>
    /// EmbedIO's HttpVerbs also has Any, Delete, Head, Put and other verbs. This stub offers only
    /// Get and Post, so a [Route] cannot name any other verb.
    /// </summary>
    public enum HttpVerbs
    {
        Get,
        Post,
    }

    /// <summary>
    /// EmbedIO's IHttpRequest also exposes headers, the query string and more. This stub carries
    /// only the URL, the method and the body stream.
    /// </summary>
    public interface IHttpRequest
    {
        Uri Url { get; }
        string HttpMethod { get; }
        Stream InputStream { get; }
    }

    public interface IHttpResponse
    {
        WebHeaderCollection Headers { get; }
        int StatusCode { get; set; }
        string ContentType { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
        /// <summary>Ends the response; later calls do nothing.</summary>
        void Close();
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        /// <summary>The request path below the current module's base route, starting with '/'.</summary>
        string RequestedPath { get; }
    }

    public static class HttpContextExtensions
    {
        public static Stream OpenResponseStream(this IHttpContext context) => context.Response.OutputStream;

        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            var bytes = encoding.GetBytes(content ?? string.Empty);
            context.Response.ContentType = $"{contentType}; charset={encoding.WebName}";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        }

        /// <summary>Sends a small HTML page naming the status, followed by what the callback writes.</summary>
        public static Task SendStandardHtmlAsync(this IHttpContext context, int statusCode, Action<TextWriter>? writeAdditionalHtml = null)
        {
            context.Response.StatusCode = statusCode;
            var title = $"{statusCode} {HttpStatusDescription(statusCode)}";
            using var writer = new StringWriter();
            writer.Write($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>");
            writeAdditionalHtml?.Invoke(writer);
            writer.Write("</body></html>");
            return context.SendStringAsync(writer.ToString(), "text/html", Encoding.UTF8);
        }

        /// <summary>"NotFound" becomes "Not Found".</summary>
        private static string HttpStatusDescription(int statusCode) =>
            Enum.IsDefined(typeof(HttpStatusCode), statusCode)
                ? System.Text.RegularExpressions.Regex.Replace(((HttpStatusCode)statusCode).ToString(), "(?<=[a-z])(?=[A-Z])", " ")
                : string.Empty;
    }

    internal sealed class HttpContextImpl : IHttpContext
    {
        public HttpContextImpl(HttpListenerContext context)
        {
            Request = new Req(context.Request);
            Response = new Resp(context.Response);
            Path = context.Request.Url?.LocalPath ?? "/";
        }

        public IHttpRequest Request { get; }
        public IHttpResponse Response { get; }
        public string RequestedPath { get; internal set; } = "/";
        /// <summary>The whole unescaped request path.</summary>
        public string Path { get; }
        public bool IsHandled { get; private set; }
        public void SetHandled() => IsHandled = true;

        private sealed class Req : IHttpRequest
        {
            private readonly HttpListenerRequest _r;
            public Req(HttpListenerRequest r) => _r = r;
            public Uri Url => _r.Url!;
            public string HttpMethod => _r.HttpMethod;
            public Stream InputStream => _r.InputStream;
        }

        private sealed class Resp : IHttpResponse
        {
            private readonly HttpListenerResponse _r;
            private int _closed;
            public Resp(HttpListenerResponse r) => _r = r;
            public WebHeaderCollection Headers => _r.Headers;
            public int StatusCode { get => _r.StatusCode; set => _r.StatusCode = value; }
            public string ContentType { get => _r.ContentType; set => _r.ContentType = value; }
            public long ContentLength64 { get => _r.ContentLength64; set => _r.ContentLength64 = value; }
            public Stream OutputStream => _r.OutputStream;
            public void Close()
            {
                if (Interlocked.Exchange(ref _closed, 1) == 1) return;
                // The client may already be gone; there is nobody left to tell.
                try { _r.Close(); } catch (HttpListenerException) { } catch (ObjectDisposedException) { } catch (IOException) { }
            }
        }
    }
}
