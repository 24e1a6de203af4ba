/*
 * Hosts a local EmbedIO HTTP server on a loopback port picked at startup, with routes for either a
 * PDF viewer model or a video player model depending on which constructor was used. Start builds
 * the server and runs it in the background, and StopAsync cancels it, waits up to three seconds,
 * then disposes it. The URL helpers join the base URL chosen by Start to route paths registered in
 * CreateWebServer. ViewerController serves the embedded viewer page with the model's script added
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.WebApi;
using System.Threading;
using Eureka.ViewModels;
using EmbedIO.Actions;
using Eureka.Utils;
using EmbedIO.Files;
using EmbedIO.Routing;
using System.Reflection;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Net;
using System.Net.Sockets;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace Eureka.Services
{
    public class WebServer
    {
        /// <summary>
        /// Folder behind /docs; CreateWebServer reads it during Start, so RegisterFolder must be
        /// called before Start for the route to exist.
        /// </summary>
        private string _pdfDocsBasePath;
        private readonly PdfViewerViewModel _pdfViewerModel;
        private readonly VideoPlayerViewModel _videoViewModel;
        string _baseUrl;

        // Reusable single instance (no per-request server/port churn)
        private EmbedIO.WebServer _server;
        private CancellationTokenSource _cts;
        private Task _runTask;
        /// <summary>
        /// Needs both fields set; Start returns early when true, and a failed start clears both so
        /// a later call can retry.
        /// </summary>
        private bool IsRunning => _server != null && _baseUrl != null;
        /// <summary>
        /// Each constructor sets only one model and leaves the other null, so CreateWebServer
        /// registers routes for just that mode.
        /// </summary>
        public WebServer(PdfViewerViewModel pdfViewerModel) { _pdfViewerModel = pdfViewerModel; }
        public WebServer(VideoPlayerViewModel videoViewModel) { _videoViewModel = videoViewModel; }

        public void RegisterFolder(string folderPath) { _pdfDocsBasePath = folderPath; }

        public void Start()
        {
            if (IsRunning) return;

            try
            {
                // Runs before CreateWebServer because the server is built with this URL as its
                // prefix.
                _baseUrl = GetBaseUrl(); // e.g. http://localhost:63361/
                _server = CreateWebServer() ?? throw new InvalidOperationException("CreateWebServer returned null.");
                _cts = new CancellationTokenSource();

                // Non-blocking run: returns a Task you can await on shutdown
                _runTask = _server.RunAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to start local web server");

                // Best-effort cleanup so we don't leave a half-listening server
                try { _cts?.Cancel(); } catch { }
                try { _server?.Dispose(); } catch { }
                // Resetting every field makes IsRunning false, and GetBaseUrl then picks a new
                // port on the next attempt.
                _cts = null;
                _runTask = null;
                _server = null;
                _baseUrl = null;

                throw new InvalidOperationException("Failed to start local web server", ex);
            }
        }

        public async Task StopAsync()
        {
            // Fields are captured and cleared before any await, so IsRunning turns false at once
            // and Start can build a fresh server while this one winds down.
            var server = _server;
            var cts = _cts;
            var runTask = _runTask;

            _server = null;
            _cts = null;
            _runTask = null;
            _baseUrl = null;

            try { cts?.Cancel(); } catch { }

            if (runTask != null)
            {
                // Waits at most three seconds for the run loop; WhenAny does not rethrow a fault
                // from runTask, so disposal goes ahead either way.
                try { await Task.WhenAny(runTask, Task.Delay(3000)).ConfigureAwait(false); } catch { }
            }

            try { server?.Dispose(); } catch { }
            try { cts?.Dispose(); } catch { }
        }

        /// <summary>
        /// Keeps only the file name, which the /docs handler resolves against the registered
        /// folder; before Start the result has no scheme or host.
        /// </summary>
        public string GetUrlForLocalDocument(string localDocumentPath) => _baseUrl + "docs/" + Path.GetFileName(localDocumentPath);
        public string GetUrlForPdfViewer() => _baseUrl + "viewer.html";
        public string GetUrlForVideoViewer(long videoDbId)
        {
            if (string.IsNullOrWhiteSpace(_baseUrl))
                throw new InvalidOperationException("Web server is not started.");
            return $"{_baseUrl}video-player?videoId={videoDbId}";
        }

        /// <summary>
        /// Builds the route table for the current mode; on failure it logs and returns null, which
        /// Start turns into an exception.
        /// </summary>
        private EmbedIO.WebServer CreateWebServer()
        {
            try
            {
                var server = new EmbedIO.WebServer(o => o.WithUrlPrefix(_baseUrl).WithMode(HttpListenerMode.EmbedIO))
                    .WithLocalSessionManager()
                                  .WithModule(new Eureka.Models.SecurityHeadersModule("/")); // apply to all routes
                if (_pdfViewerModel != null)
                {
                    server = server.WithWebApi("/eureka", m => m.WithController(() => new EurekaController(_pdfViewerModel)))
                                   .WithWebApi("/viewer.html", m => m.WithController(() => new ViewerController(_pdfViewerModel)));

                    // Only serve PDFs through our local URL
                    // If _pdfDocsBasePath is null, no document module is registered
                    if (_pdfDocsBasePath != null)
                    {
                        // GET under /docs maps the rest of the path to a file in the registered
                        // folder and streams it as application/pdf.
                        server = server.WithModule(new ActionModule(
                            "/docs", EmbedIO.HttpVerbs.Get,
                            async ctx =>
                            {
                                try
                                {
                                    // RequestedPath is relative to /docs; the leading slash is
                                    // trimmed because Path.Combine would treat a rooted second
                                    // part as absolute and drop the base folder.
                                    string requestedFile = ctx.RequestedPath.TrimStart('/');
                                    // An empty folder string falls back to the process's current
                                    // directory.
                                    string baseFullPath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_pdfDocsBasePath) ? "." : _pdfDocsBasePath);
                                    // The trailing separator stops sibling folders from passing
                                    // the prefix test: with base /data/docs, a resolved
                                    // /data/docs2/a.pdf does not start with /data/docs/.
                                    string basePrefix = System.IO.Path.EndsInDirectorySeparator(baseFullPath)
                                        ? baseFullPath
                                        : baseFullPath + System.IO.Path.DirectorySeparatorChar;
                                    // GetFullPath collapses ".." segments, so a request like
                                    // ../x.pdf resolves outside the base and fails the check
                                    // below.
                                    string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFullPath, requestedFile));

                                    // Ordinal, so this comparison is case-sensitive even on
                                    // case-insensitive file systems.
                                    if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal) || !File.Exists(fullPath))
                                    {
                                        AppLogger.Logger.Warn("Requested PDF not found: {0}", Path.GetFileName(fullPath));
                                        await ctx.SendStandardHtmlAsync(404, writer => writer.WriteLine("<p>PDF not found.</p>"));
                                        return;
                                    }

                                    await using var fs = File.OpenRead(fullPath);
                                    ctx.Response.ContentType = "application/pdf";
                                    // Length comes from the open stream before copying, so the
                                    // response carries Content-Length.
                                    ctx.Response.ContentLength64 = fs.Length;
                                    await fs.CopyToAsync(ctx.OpenResponseStream());
                                }
                                catch (Exception ex)
                                {
                                    AppLogger.Logger.Error(ex, "Error serving PDF.");
                                    await ctx.SendStandardHtmlAsync(500, writer => writer.WriteLine("<p>Internal server error.</p>"));
                                }
                            }));
                    }
                }

                if (_videoViewModel != null)
                {
                    // Video mode exposes the player page, key and progress endpoints plus an HLS
                    // proxy under /hls, each controller factory wrapping the same view model.
                    server = server.WithWebApi("/video-player", m => m.WithController(() => new VideoController(_videoViewModel)));
                    server = server.WithWebApi("/videokey", m => m.WithController(() => new VideoKeyController(_videoViewModel)));
                    server = server.WithWebApi("/videoprogress", m => m.WithController(() => new VideoProgressController(_videoViewModel)));
                    server = server.WithModule(new VideoProxyModule("/hls", _videoViewModel));
                }

                // Registered last so wwwroot assets answer only paths the modules above do not
                // handle; resource names start with Eureka.wwwroot.
                server = server.WithEmbeddedResources("/", Assembly.GetExecutingAssembly(), "Eureka.wwwroot");
                AppLogger.Logger.Debug("Web server initialized successfully.");
                return server;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to initialize WebServer.");
                return null;
            }
        }

        public string GetBasePath() => "/";

        // Use a persistent port/base (avoids per-request port churn & teardown issues)
        private string GetBaseUrl()
        {
            var host = "localhost";
            // Returns an existing base URL unchanged; otherwise asks the OS for a free loopback
            // port.
            if (!string.IsNullOrWhiteSpace(_baseUrl)) return _baseUrl;

            // Let the OS pick any free port
            var port = GetAvailablePort();
            return $"http://{host}:{port}/";
        }

        private int GetAvailablePort()
        {
            try
            {
                // Port 0 makes the OS assign a free port, and the listener is stopped right away
                // to release it for EmbedIO to bind.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                AppLogger.Logger.Info(@$"Dynamically selected port {port} is available");
                return port;
            }
            catch (Exception ex)
            {
                AppLogger.Logger.Error(ex, "Failed to get an available port.");
                throw new InvalidOperationException("No available port could be found.", ex);
            }
        }


        /// <summary>
        /// Returns the first port in the sequence that binds exclusively on loopback, or null when
        /// none does; enumeration stops at the first success.
        /// </summary>
        private int? GetNextUnusedPort(IEnumerable<int> ports)
        {
            foreach (int port in ports)
            {
                try
                {
                    // Attempt to bind to the port to check if it is free
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port)
                    {
                        ExclusiveAddressUse = true
                    };
                    listener.Start();
                    listener.Stop();

                    AppLogger.Logger.Info(@$"Port {port} is available");
                    return port;
                }
                catch (Exception ex)
                {
                    AppLogger.Logger.Error(@$"Port {port} is in use: {ex.Message}");
                    GetNextAvailablePort();
                    // Port is in use or an error occurred; try the next one
                    continue;
                }
            }

            // No unused ports found in the given list
            return null;
        }

        /// <summary>
        /// Linear scan from startPort; with the defaults it tries 63361 through 64360 and returns
        /// the first that binds, or null.
        /// </summary>
        private int? GetNextAvailablePort(int startPort = 63361, int maxScan = 1000)
        {
            for (int i = 0; i < maxScan; i++)
            {
                int port = startPort + i;
                // A SocketException counts as in use and is skipped silently; other errors are
                // logged and the scan still moves on.
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
                    listener.Start();
                    listener.Stop();

                    AppLogger.Logger.Info($"[PortScan] Port {port} is available.");
                    return port;
                }
                catch (SocketException) { continue; }
                catch (Exception ex) { AppLogger.Logger.Warn($"[PortScan] Unexpected error on port {port}: {ex.Message}"); }
            }

            AppLogger.Logger.Error($"[PortScan] No available ports found in range {startPort}-{startPort + maxScan - 1}.");
            return null;
        }

        /// <summary>
        /// Directory holding the view model's current PDF, taken from the local path of PdfUri.
        /// </summary>
        private string TryGetDocFolder(PdfViewerViewModel viewModel)
        {
            return Path.GetDirectoryName(viewModel.PdfUri.LocalPath);
        }
    }

    /// <summary>
    /// Serves viewer.html with the model's start script inserted before &lt;/head&gt;; it is
    /// registered under /viewer.html ahead of the embedded-resource module so this version answers
    /// that path.
    /// </summary>
    public class ViewerController : WebApiController
    {
        private readonly PdfViewerViewModel _viewModel;

        public ViewerController(PdfViewerViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        [Route(HttpVerbs.Get, "/")]
        public async Task ServeInjectedHtml()
        {
            // Read on each request, so the page gets the model's script as it is when viewer.html
            // is fetched.
            string injectedJavaScript = _viewModel.StartJs;

            // Path to the embedded file
            string resourceName = $"Eureka.wwwroot.viewer.html";

            await using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                HttpContext.Response.StatusCode = 404;
                await HttpContext.SendStringAsync("HTML file not found.", "text/plain", System.Text.Encoding.UTF8);
                return;
            }

            using var reader = new StreamReader(stream);
            string htmlContent = reader.ReadToEnd();
            // String.Replace is case-sensitive and inserts the script before every "</head>"; with
            // none present the page is sent unchanged.
            string responseContent = htmlContent.Replace("</head>", injectedJavaScript + "</head>");

            await HttpContext.SendStringAsync(responseContent, "text/html", System.Text.Encoding.UTF8);
        }
    }
}
