// Stand-in for the EmbedIO library, written from the app's calls: the server, which listens with
// System.Net.HttpListener and passes each request to its modules in the order they were added.
using System.Net;

namespace EmbedIO
{
    /// <summary>The mode the app asks for; it runs on System.Net.HttpListener here.</summary>
    public enum HttpListenerMode
    {
        EmbedIO,
    }

    public sealed class WebServerOptions
    {
        internal List<string> UrlPrefixes { get; } = new();

        public WebServerOptions WithUrlPrefix(string urlPrefix)
        {
            UrlPrefixes.Add(urlPrefix.EndsWith('/') ? urlPrefix : urlPrefix + "/");
            return this;
        }

        public WebServerOptions WithMode(HttpListenerMode mode) => this;
    }

    public class WebServer : IDisposable
    {
        private readonly WebServerOptions _options = new();
        private readonly List<WebModuleBase> _modules = new();
        private HttpListener? _listener;

        public WebServer(Action<WebServerOptions> configure)
        {
            configure(_options);
        }

        public WebServer WithModule(WebModuleBase module)
        {
            _modules.Add(module);
            return this;
        }

        /// <summary>The app keeps no session state, so no session manager is kept either.</summary>
        public WebServer WithLocalSessionManager() => this;

        /// <summary>
        /// Starts listening before it returns, so a prefix that cannot be bound throws here; the
        /// returned task runs until the token is cancelled or the server is disposed.
        /// </summary>
        public Task RunAsync(CancellationToken cancellationToken = default)
        {
            if (_listener != null) throw new InvalidOperationException("The server is already running.");
            var listener = new HttpListener();
            foreach (var prefix in _options.UrlPrefixes) listener.Prefixes.Add(prefix);
            listener.Start();
            _listener = listener;
            return AcceptLoopAsync(listener, cancellationToken);
        }

        private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
        {
            using var registration = ct.Register(() => StopListener(listener));
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested || !listener.IsListening)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => HandleContextAsync(context));
            }
        }

        private async Task HandleContextAsync(HttpListenerContext listenerContext)
        {
            var context = new HttpContextImpl(listenerContext);
            try
            {
                var handled = false;
                foreach (var module in _modules)
                {
                    var requestedPath = module.MatchPath(context.Path);
                    if (requestedPath == null) continue;
                    context.RequestedPath = requestedPath;
                    await module.HandleRequestAsync(context).ConfigureAwait(false);
                    if (module.IsFinalHandler || context.IsHandled)
                    {
                        handled = true;
                        break;
                    }
                }
                if (!handled)
                    await context.SendStandardHtmlAsync(404).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError($"[EmbedIO] {context.Request.HttpMethod} {context.Path}: {ex}");
                // Fails quietly once the headers are out; the closed response then ends the exchange.
                try { await context.SendStandardHtmlAsync(500).ConfigureAwait(false); } catch { }
            }
            finally
            {
                context.Response.Close();
            }
        }

        private static void StopListener(HttpListener listener)
        {
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
        }

        public void Dispose()
        {
            var listener = Interlocked.Exchange(ref _listener, null);
            if (listener != null) StopListener(listener);
        }
    }
}
